/*
 * Builds and shows Windows toast notifications for installer results, but only while the main
 * window is inactive or minimized. The notification type picks localization keys for the title and
 * message, and the restart, server-unavailable and unknown-error types also get two buttons. Each
 * button carries an action name as its argument key and the app's internal name as its value; the
 * toast activation handler reads these back to decide what to do. The logo comes from the caller's
 * path or, if none is given, from a lookup table keyed by type and app name. Without a logo no
 * toast is shown.
 */
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.UI.Language.Service;
using System;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using Ixtelin.Installer.UI.View;

namespace Ixtelin.Installer.UI.Toast
{
    public class ToastNotificationHelper
    {
        public ILogger logger { get; private set; }
        public ToastNotificationHelper(ILogger Logger)
        {
            logger = Logger;
        }

        /// <summary>
        /// Generate toast notification, including all types of messages, so only <param name="appLogoPath"/> needs to be used online, the default icon uses the cache, which can be used off-line
        /// </summary>
        /// <param name="appPublicName"></param>
        /// <param name="appInternalName"></param>
        /// <param name="notificationType"></param>
        /// <param name="appLogoPath"></param>
        public void SendToastNotification(string appPublicName, string appInternalName, string appLogoPath, IxtelinInstallerToastType notificationType)
        {
            // Toasts only show when the user is not looking at the installer window; when it is
            // active, the call just logs and returns.
            if (!IsInactiveState())
            {
                logger.LogInformation("Do not SendToastNotification, because MainWindow is active");
                return;
            }
            #region BuildToast
            // title and content hold localization keys at first and are only turned into display
            // text after the switch.
            string title = string.Empty;
            string content = string.Empty;
            ToastButton btnRetry = null;
            ToastButton btnClose = null;

            #region init title,content,btnRetry,btnClose
            // A type not listed below leaves both buttons null, so the toast is built without
            // buttons.
            switch (notificationType)
            {
                case IxtelinInstallerToastType.InstallationCompleted:
                    title = "Toast_Notification_Installation_Completed_Title";
                    content = "Toast_Notification_Installation_Completed_Message";
                    break;
                case IxtelinInstallerToastType.UpdateCompleted:
                    title = "Toast_Notification_Update_Completed_Title";
                    content = "Toast_Notification_Update_Completed_Message";
                    break;
                case IxtelinInstallerToastType.RepairCompleted:
                    title = "Toast_Notification_Repair_Completed_Title";
                    content = "Toast_Notification_Repair_Completed_Message";
                    break;
                case IxtelinInstallerToastType.UninstallationCompleted:
                    title = "Toast_Notification_Uninstallaiton_Completed_Title";
                    content = "Toast_Notification_Uninstallaiton_Completed_Message";
                    break;
                case IxtelinInstallerToastType.RestartRequired:
                    title = "Toast_Notification_Restart_Required_Title";
                    content = "Toast_Notification_Restart_Required_Message";
                    btnRetry = new ToastButton();
                    btnRetry.SetContent(LanguageService.GetText("Toast_Notification_Restart_Required_Restart_Button_Text", TextCases.Original));
                    // The key is the action name and the value is the internal name, e.g.
                    // Restart=appName, which MainWindowViewModel parses when the toast is clicked
                    // to know which app the action targets.
                    btnRetry.AddArgument(IxtelinInstallerToastActionType.Restart.ToString(), appInternalName);
                    // Background activation lets the click be handled by the running app without
                    // bringing a window to the front.
                    btnRetry.SetBackgroundActivation();

                    btnClose = new ToastButton();
                    btnClose.SetContent(LanguageService.GetText("Toast_Notification_Restart_Required_Later_Button_Text", TextCases.Original));
                    btnClose.AddArgument(IxtelinInstallerToastActionType.RestartLater.ToString(), appInternalName);
                    btnClose.SetBackgroundActivation();
                    break;
                case IxtelinInstallerToastType.ServerAccessUnavailable:
                    title = "Toast_Notification_Server_Unavailable_Title";
                    content = "Toast_Notification_Server_Unavailable_Message";
                    btnRetry = new ToastButton();
                    btnRetry.SetContent(LanguageService.GetText("Toast_Notification_Server_Unavailable_Retry_Button_Text", TextCases.Original));
                    btnRetry.AddArgument(IxtelinInstallerToastActionType.NetworkRetry.ToString(), appInternalName);
                    btnRetry.SetBackgroundActivation();

                    btnClose = new ToastButton();
                    btnClose.SetContent(LanguageService.GetText("Toast_Notification_Server_Unavailable_Cancel_Button_Text", TextCases.Original));
                    btnClose.AddArgument(IxtelinInstallerToastActionType.NetworkCancelInstall.ToString(), appInternalName);
                    btnClose.SetBackgroundActivation();
                    break;
                case IxtelinInstallerToastType.UnknownError:
                    title = "Toast_Notification_Unknown_Error_Title";
                    content = "Toast_Notification_Unknown_Error_Message";
                    btnRetry = new ToastButton();
                    btnRetry.SetContent(LanguageService.GetText("Toast_Notification_Unknown_Error_Retry_Button_Text", TextCases.Original));
                    btnRetry.AddArgument(IxtelinInstallerToastActionType.UnknownRetry.ToString(), appInternalName);
                    btnRetry.SetBackgroundActivation();

                    btnClose = new ToastButton();
                    btnClose.SetContent(LanguageService.GetText("Toast_Notification_Unknown_Error_Close_Button_Text", TextCases.Original));
                    btnClose.AddArgument(IxtelinInstallerToastActionType.UnknownClose.ToString(), appInternalName);
                    btnClose.SetBackgroundActivation();
                    break;
            }
            #endregion init title,content,btnRetry,btnClose

            var toastTitle = LanguageService.GetText(title, TextCases.Original);
            // appPublicName is passed as an argument to the localized message so the text can name
            // the app.
            var toastContent = LanguageService.GetText(content, TextCases.Original, appPublicName);

            Uri toastAppLogoUri = null;
            // A null or empty path falls back to the table lookup by type and internal name.
            if (string.IsNullOrEmpty(appLogoPath))
            {
                toastAppLogoUri = GetToastAppLogo(notificationType, appInternalName);
            }
            else
                toastAppLogoUri = new Uri(appLogoPath);
            // A missing logo ends the call quietly: no toast and no log entry.
            if (toastAppLogoUri == null)
            {
                return;
            }

            try
            {
                // The switch always sets both buttons together, so this branch is taken for
                // RestartRequired, ServerAccessUnavailable and UnknownError only.
                if (btnRetry != null && btnClose != null)
                {
                    // The Reminder scenario is used for toasts that expect a button press; the
                    // plain branch below uses Default.
                    new ToastContentBuilder().AddArgument("action", "viewConversation")
                    .SetToastScenario(ToastScenario.Reminder).SetToastDuration(ToastDuration.Short)
                    .AddAppLogoOverride(toastAppLogoUri, ToastGenericAppLogoCrop.Default)
                    .AddText(toastTitle)
                    .AddAttributionText(toastContent)
                    .AddButton(btnRetry).AddButton(btnClose)
                    .Show();
                }
                else
                {
                    new ToastContentBuilder().AddArgument("action", "viewConversation")
                    .SetToastScenario(ToastScenario.Default).SetToastDuration(ToastDuration.Short)
                    .AddAppLogoOverride(toastAppLogoUri, ToastGenericAppLogoCrop.Default)
                    .AddText(toastTitle)
                    .AddAttributionText(toastContent)
                    .Show();
                }
            }
            catch (Exception ex)
            {
                // Failures while building or showing the toast are logged and swallowed, so the
                // installer flow continues.
                logger.LogError(ex.ToString());
            }
            #endregion BuildToast
        }

        /// <summary>
        /// Looks up the fallback logo for a notification type and app; returns null when no entry
        /// exists.
        /// </summary>
        public static Uri GetToastAppLogo(IxtelinInstallerToastType notificationType, string appInternalName)
        {
            // The name is lowercased before lookup, so table keys must use lowercase internal
            // names; TryGetValue leaves the result null on a miss.
            Config.ToastAppLogoDict.TryGetValue(new Tuple<IxtelinInstallerToastType, string>(notificationType, appInternalName.ToLower()), out var toastAppLogoUri);
            return toastAppLogoUri;
        }

        /// <summary>
        /// MainWindow is inactive or minimized, not currently active status
        /// </summary>
        public bool IsInactiveState()
        {
            // With no application or main window yet, the state counts as inactive, so toasts are
            // still shown.
            if (Application.Current == null || Application.Current.MainWindow == null)
                return true;

            logger.LogInformation("Application.Current.MainWindow.IsActive:{0}", Application.Current.MainWindow.IsActive);
            logger.LogInformation("Application.Current.MainWindow.WindowState:{0}", Application.Current.MainWindow.WindowState);
            // Either losing focus or being minimized is enough to count as inactive.
            if (!Application.Current.MainWindow.IsActive || Application.Current.MainWindow.WindowState == WindowState.Minimized)
            {
                return true;
            }
            return false;
        }
    }
}
