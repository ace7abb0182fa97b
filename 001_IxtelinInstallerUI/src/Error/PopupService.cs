/*
 * Builds each installer popup and shows it through the dialog service, turning the dialog's result
 * into a bool that is true only for Continue. The four error popups go through ShowErrorAsync,
 * which shows ErrorPopupParameters holding localized title, message and button texts in a
 * PopupErrorUserControl. The other popups pass their own control and parameter. ShowAsync creates
 * the control on the UI thread and then waits for the user's choice.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.UI.Language.Service;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.View;
using Ixtelin.Installer.UI.View.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtelin.Installer.UI.Error
{
    /// <summary>
    /// Shows each popup through the dialog service; true when the user chose to continue.
    /// </summary>
    public class PopupService : IPopupService
    {
        /// <summary>
        /// Hosts every popup and produces the user's choice through ShowDialogAsync.
        /// </summary>
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Used only to resolve the uninstall feedback control from the container, so its
        /// dependencies are injected.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public PopupService(IDialogService dialogService, IServiceProvider serviceProvider)
        {
            _dialogService = dialogService;
            _serviceProvider = serviceProvider;
        }

        public Task<bool> ShowRedExitWarningAsync()
        {
            // The exit button is Continue, so here true means the user chose to leave.
            return ShowErrorAsync(new ErrorPopupParameters()
            {
                ErrorType = ErrorPopupType.RedExitWarning,
                ErrorTitle = LanguageService.GetText("Popup_ExitWarning_Title"),
                ErrorMessage1 = LanguageService.GetText("Popup_ExitWarning_Message"),
                CancelButtonText = LanguageService.GetText("Common_Cancel"),
                ContinueButtonText = LanguageService.GetText("Popup_ExitWarning_Exit")
            });
        }

        public Task<bool> ShowGreenRestartRequiredAsync()
        {
            return ShowErrorAsync(new ErrorPopupParameters()
            {
                ErrorType = ErrorPopupType.GreenRestartRequired,
                ErrorTitle = LanguageService.GetText("Toast_Notification_Restart_Required_Title"),
                ErrorMessage1 = LanguageService.GetText("Popup_RestartRequired_Message"),
                CancelButtonText = LanguageService.GetText("Toast_Notification_Restart_Required_Later_Button_Text"),
                ContinueButtonText = LanguageService.GetText("Toast_Notification_Restart_Required_Restart_Button_Text")
            });
        }

        /// <summary>
        /// Continue exits the app; cancel tries again.
        /// </summary>
        public Task<bool> ShowYellowServerUnavailableAsync(bool showDevice)
        {
            // Unlike the other error popups, the cancel button carries Retry here and Continue
            // carries Exit.
            return ShowErrorAsync(new ErrorPopupParameters()
            {
                ErrorType = ErrorPopupType.YellowServerUnavailable,
                ErrorTitle = LanguageService.GetText("Toast_Notification_Server_Unavailable_Title"),
                ErrorMessage1 = LanguageService.GetText("Popup_ServerUnavailable_Message"),
                CancelButtonText = LanguageService.GetText("Common_Retry"),
                ContinueButtonText = LanguageService.GetText("Common_Exit"),
                IsShowDevice = showDevice
            });
        }

        /// <summary>
        /// Continue retries the failed operation.
        /// </summary>
        public Task<bool> ShowYellowUnknownErrorAsync(int errorCode)
        {
            // The code line is literal text, not localized: code 5 shows "(Error Code: 5)".
            return ShowErrorAsync(new ErrorPopupParameters()
            {
                ErrorType = ErrorPopupType.YellowUnknownError,
                ErrorTitle = LanguageService.GetText("Toast_Notification_Unknown_Error_Title"),
                ErrorMessage1 = LanguageService.GetText("Popup_UnknownError_Message"),
                ErrorMessageErrorCode = $"(Error Code: {errorCode})",
                CancelButtonText = LanguageService.GetText("Common_Cancel"),
                ContinueButtonText = LanguageService.GetText("Common_Retry")
            });
        }

        public Task<bool> ShowUninstallSy3WarningAsync(string appPublicName)
        {
            return ShowAsync(() => new PopupUninstallSy3UserControl(), appPublicName);
        }

        public Task<bool> ShowCrossPromotionAsync(CrossPromotionParameters parameters)
        {
            return ShowAsync(() => new PopupCrossPromotionUserControl(), parameters);
        }

        public Task<bool> ShowUninstallFeedbackAsync(List<IxtelinServerApp> apps)
        {
            // The control is registered as transient, so each call gets a new instance.
            return ShowAsync(() => _serviceProvider.GetRequiredService<PopupUninstallFeedbackUserControl>(), apps);
        }

        private Task<bool> ShowErrorAsync(ErrorPopupParameters parameters)
        {
            return ShowAsync(() => new PopupErrorUserControl(), parameters);
        }

        /// <summary>
        /// The dialog is made on the UI thread, whichever thread asks.
        /// </summary>
        private async Task<bool> ShowAsync(Func<FrameworkElement> createDialog, object parameter)
        {
            // Dispatcher.Invoke runs the factory synchronously, blocking a background caller until
            // the control exists; WPF elements must be created on the thread that owns them.
            var dialog = Application.Current.Dispatcher.Invoke(createDialog);
            // With ConfigureAwait(false), the comparison runs on whichever thread completes the
            // dialog task; Cancel gives false.
            return await _dialogService.ShowDialogAsync(dialog, parameter).ConfigureAwait(false) == UserActionResult.Continue;
        }
    }
}
