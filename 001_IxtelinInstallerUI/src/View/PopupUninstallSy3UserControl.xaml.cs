/*
 * Content for a two-button warning popup shown through a dialog host. The host supplies a string
 * through DialogParameter, which is inserted into the title text when the control loads, and also
 * supplies a close callback. Each button first raises its public event and then closes the dialog
 * with the matching UserActionResult. Both button captions can be overridden through dependency
 * properties.
 */
using Ixtelin.Installer.UI.Language.Attached;
using Ixtelin.Installer.UI.Navigation;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// Interaction logic for PopupUninstallSy3UserControl.xaml
    /// </summary>
    public partial class PopupUninstallSy3UserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        public event EventHandler CancelButtonClicked;
        public event EventHandler ContinueButtonClicked;

        public CloseDialogDelegate CloseDialogCallback { get; set; }

        public object DialogParameter { get; set; }

        public PopupUninstallSy3UserControl()
        {
            InitializeComponent();

            this.Loaded += PopupUninstallSy3UserControl_Loaded;
        }

        /// <summary>
        /// DialogParameter has to be set before Loaded fires; a missing or non-string value becomes
        /// null and is passed on unchanged as parameter 0.
        /// </summary>
        private void PopupUninstallSy3UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var module = DialogParameter as string;

            Text.SetParameter0(Sy4WanringTitle, module);
        }

        /// <summary>
        /// Event subscribers run before the close callback, so they see the click before the dialog
        /// is closed; with no callback set, only the event fires.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.CancelButtonClicked?.Invoke(sender, e);

            CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            this.ContinueButtonClicked?.Invoke(sender, e);

            CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }

        public string CancelButtonText
        {
            get { return (string)GetValue(CancelButtonTextProperty); }
            set { SetValue(CancelButtonTextProperty, value); }
        }
        /// <summary>
        /// The metadata gives no default, so the caption starts as null and the callback fires only
        /// once a value is set; until then the button keeps whatever content it already had.
        /// </summary>
        public static readonly DependencyProperty CancelButtonTextProperty =
            DependencyProperty.Register(nameof(CancelButtonText), typeof(string), typeof(PopupUninstallSy3UserControl),
                                        new PropertyMetadata(OnCancelButtonTextChanged));
        private static void OnCancelButtonTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy3UserControl).OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }
        /// <summary>
        /// The text is written straight into the button's Content instead of being bound, so the
        /// button shows whichever value was set last.
        /// </summary>
        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            errorCancelButton.Content = newValue;
        }

        public string ContinueButtonText
        {
            get { return (string)GetValue(ContinueButtonTextProperty); }
            set { SetValue(ContinueButtonTextProperty, value); }
        }
        public static readonly DependencyProperty ContinueButtonTextProperty =
            DependencyProperty.Register(nameof(ContinueButtonText), typeof(string), typeof(PopupUninstallSy3UserControl),
                                        new PropertyMetadata(OnContinueButtonTextChanged));
        private static void OnContinueButtonTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy3UserControl).OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }
        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            errorContinueButton.Content = newValue;
        }
    }
}
