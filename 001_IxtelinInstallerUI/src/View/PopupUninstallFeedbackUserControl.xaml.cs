/*
 * Shows the uninstall feedback dialog for a list of apps. The constructor resets the passed view
 * model with ClearData and makes it the DataContext. On Loaded, the app list in DialogParameter
 * supplies the continue button's command parameter and chooses between a single-app and a generic
 * title. The two buttons raise their events and then report Cancel or Continue through
 * CloseDialogCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Ixtelin.Installer.UI.Language.Service;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.ViewModel;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// PopupUninstallFeedbackUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class PopupUninstallFeedbackUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {

        /// <summary>
        /// Raised by the return button, before the dialog reports Cancel.
        /// </summary>
        public event EventHandler CancelButtonClicked;
        public event EventHandler ContinueButtonClicked;


        /// <summary>
        /// Each button-text property copies its new value into the matching button's Content
        /// through its change callback.
        /// </summary>
        public static readonly DependencyProperty CancelButtonTextProperty =
             DependencyProperty.Register("CancelButtonText",
                                         typeof(string),
                                         typeof(PopupUninstallFeedbackUserControl),
                                         new PropertyMetadata(new PropertyChangedCallback(CancelButtonText_Changed)));
        public static readonly DependencyProperty ContinueButtonTextProperty =
             DependencyProperty.Register("ContinueButtonText",
                                         typeof(string),
                                         typeof(PopupUninstallFeedbackUserControl),
                                         new PropertyMetadata(new PropertyChangedCallback(ContinueButtonText_Changed)));

        /// <summary>
        /// ClearData runs before the view model becomes the DataContext, so bindings first read its
        /// cleared state rather than values left from an earlier use.
        /// </summary>
        public PopupUninstallFeedbackUserControl(UninstallFeedbackViewModel uninstallFeedbackViewModel)
        {
            this.InitializeComponent();
            uninstallFeedbackViewModel.ClearData();
            DataContext = uninstallFeedbackViewModel;
            Loaded += PopupUninstallFeedbackUserControl_Loaded;
        }

        /// <summary>
        /// DialogParameter must be a List of IxtelinServerApp. Any other value makes the list null,
        /// and the Where call then throws.
        /// </summary>
        private void PopupUninstallFeedbackUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var uninstallAppList = this.DialogParameter as List<Core.Models.IxtelinServerApp>;
            // The command parameter is a new list of internal names with null entries dropped, so
            // the command receives names, not app objects.
            errorContinueButton.CommandParameter = uninstallAppList
                .Where(p => p != null)
                .Select(p => p.AppInternalName)
                .ToList();
            // Count includes null entries. Example: one app gives the single-app title with its
            // public name, passed with TextCases.Upper; three apps, or two entries where one is
            // null, give the generic title; an empty list gives the generic title and an empty
            // name list.
            if (uninstallAppList.Count == 1)
            {
                feedbackTitle.Text = LanguageService.GetText("Uninstall_Feedback_Title_Single", TextCases.Upper, uninstallAppList.FirstOrDefault().Metadata.AppPublicName);
            }
            else
            {
                feedbackTitle.Text = LanguageService.GetText("Uninstall_Feedback_Title", TextCases.Upper);
            }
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

        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallFeedbackUserControl).OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);

        }

        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            errorCancelButton.Content = newValue;
        }




        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallFeedbackUserControl).OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);

        }

        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            errorContinueButton.Content = newValue;
        }




        /// <summary>
        /// Handles the return button: raises CancelButtonClicked, then reports Cancel through
        /// CloseDialogCallback when one is set.
        /// </summary>
        private void ReturnButton_Click(object sender, RoutedEventArgs e)
        {
            this.CancelButtonClicked?.Invoke(sender, e);
            this.CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        /// <summary>
        /// Raises ContinueButtonClicked, then reports Continue through CloseDialogCallback when one
        /// is set.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            this.ContinueButtonClicked?.Invoke(sender, e);
            this.CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }
        public CloseDialogDelegate CloseDialogCallback { get; set; }
        /// <summary>
        /// Read only in Loaded, so it must be set before the control loads.
        /// </summary>
        public object DialogParameter { get; set; }


    }
}
