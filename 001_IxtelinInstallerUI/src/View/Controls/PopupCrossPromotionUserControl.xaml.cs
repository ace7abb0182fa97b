/*
 * Shows a cross-promotion popup with an image and two buttons, filled from a
 * CrossPromotionParameters object passed in as the dialog parameter. On Loaded, the parameter's
 * three values are copied into dependency properties. Each property's change callback then pushes
 * the new value into its named element: the image source or a button's content. A button click
 * first raises its public event, then calls the close callback with Cancel or Continue.
 * DialogParameter is read only on Loaded, so it must be set before then.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Ixtelin.Installer.UI.Navigation;

namespace Ixtelin.Installer.UI.View.Controls
{
    /// <summary>
    /// This class only carries the popup's content; its values are read once, in the Loaded
    /// handler.
    /// </summary>
    public class CrossPromotionParameters
    {
        public Uri PromotionImageLink { get; set; }
        public string CancelButtonText { get; set; }
        public string ContinueButtonText { get; set; }
    }
    /// <summary>
    /// PopupCrossPromotionUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class PopupCrossPromotionUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        /// <summary>
        /// The change callback runs on every change, whether from code or a binding, and updates
        /// the image element directly.
        /// </summary>
        public static readonly DependencyProperty PromotionImageLinkProperty = DependencyProperty.Register(
            nameof(PromotionImageLink), typeof(Uri), typeof(PopupCrossPromotionUserControl), new PropertyMetadata(PromotionImageLink_Changed));

        public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register(
            nameof(CancelButtonText), typeof(string), typeof(PopupCrossPromotionUserControl), new PropertyMetadata(CancelButtonText_Changed));

        public static readonly DependencyProperty ContinueButtonTextProperty = DependencyProperty.Register(
            nameof(ContinueButtonText), typeof(string), typeof(PopupCrossPromotionUserControl), new PropertyMetadata(ContinueButtonText_Changed));

        public event EventHandler CancelButtonClicked;

        public event EventHandler ContinueButtonClicked;

        public PopupCrossPromotionUserControl()
        {
            InitializeComponent();
            Loaded += PopupCrossPromotionUserControl_Loaded;
        }

        private void PopupCrossPromotionUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Any other parameter type, or null, leaves the properties at their defaults and the
            // XAML content unchanged.
            if (DialogParameter is CrossPromotionParameters parameters)
            {
                PromotionImageLink = parameters.PromotionImageLink;
                CancelButtonText = parameters.CancelButtonText;
                ContinueButtonText = parameters.ContinueButtonText;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelButtonClicked?.Invoke(sender, e);
            // The event fires before the close is requested. The callback is null-checked, so with
            // no callback set only the event is raised.
            CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            ContinueButtonClicked?.Invoke(sender, e);
            CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }

        public Uri PromotionImageLink
        {
            get { return (Uri)GetValue(PromotionImageLinkProperty); }
            set { SetValue(PromotionImageLinkProperty, value); }
        }
        public string CancelButtonText
        {
            get { return (string)GetValue(CancelButtonTextProperty); }
            set { SetValue(CancelButtonTextProperty, value); }
        }
        public string ContinueButtonText
        {
            get { return (string)GetValue(ContinueButtonTextProperty); }
            set { SetValue(ContinueButtonTextProperty, value); }
        }

        private static void PromotionImageLink_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupCrossPromotionUserControl).PromotionImageLink_Changed((Uri)e.OldValue, (Uri)e.NewValue);
        }
        /// <summary>
        /// Each change creates a new BitmapImage from the Uri and assigns it as the image source.
        /// </summary>
        protected virtual void PromotionImageLink_Changed(Uri oldValue, Uri newValue)
        {
            crossPromotionImage.Source = new BitmapImage(newValue);
        }

        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupCrossPromotionUserControl).OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }
        /// <summary>
        /// Only the new value is used; it replaces the Cancel button's content.
        /// </summary>
        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            errorCancelButton.Content = newValue;
        }

        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupCrossPromotionUserControl).OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }
        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            errorContinueButton.Content = newValue;
        }

        /// <summary>
        /// It is called with Cancel or Continue, according to which button was clicked.
        /// </summary>
        public CloseDialogDelegate CloseDialogCallback { get; set; }

        /// <summary>
        /// Changes made after Loaded do not affect what the popup shows.
        /// </summary>
        public object DialogParameter { get; set; }
    }
}
