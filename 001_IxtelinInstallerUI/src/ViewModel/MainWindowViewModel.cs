/*
 * Connects installer hub events to user feedback on the UI thread. Completed installs, updates,
 * repairs and uninstalls raise toasts; failed downloads or installs raise error toasts with
 * buttons, and clicks on those buttons are routed back to the hub to reboot, retry or cancel.
 * Setting IsActive in the constructor subscribes every handler at once, and deactivation removes
 * the same set. A reboot request is parked in needRebootApp and only surfaced, as a toast plus a
 * restart popup, once the hub reports no apps still installing. Auto-launch after install also
 * sends a launch telemetry event.
 */
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Error;
using Ixtelin.Installer.UI.Language.Service;
using Ixtelin.Installer.UI.Toast;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using Ixtelin.Installer.UI.View;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;

namespace Ixtelin.Installer.UI.ViewModel
{
    public class MainWindowViewModel : ObservableRecipient
    {
        #region - Private Member Variables -

        /// <summary>
        /// The <see cref="ILogger"/> instance to use for logging messages from this class.
        /// </summary>
        private readonly ILogger log;
        /// <summary>
        /// The <see cref="IInstallerHub"/> instance to use for providing installation control.
        /// </summary>
        private IInstallerHub installerHub;
        /// <summary>
        /// the <see cref="IPopupService"/> instance to use for the popup windows provider.
        /// </summary>
        private IPopupService popupService;

        private KinesisBigDataClient kinesisBigDataClient;

        /// <summary>
        /// Shared options object: IsAutoLaunch writes into it and the install handler reads it,
        /// together with the app name the installer was started for.
        /// </summary>
        private StartupOption startupOptions;

        private ToastNotificationHelper toastNotificationHelper;

        /// <summary>
        /// Backing value for IsAutoLaunch, starting at true.
        /// </summary>
        private bool isAutoLaunch = true;

        public InstallingAppListDropdownViewModel InstallingAppListDropdownViewModel { get; private set; }

        //control msi default install need reboot to shown pop up
        private IxtelinLocalApp needRebootApp;

        #endregion - Private Member Variables -

        #region - Public Properties

        /// <summary>
        /// Returns the executing assembly's file version as text.
        /// </summary>
        public string CurrentLwiVersion => GetAsmVersion().ToString();

        public bool IsAutoLaunch
        {
            get
            {
                return isAutoLaunch;
            }
            set
            {
                // The option is updated before SetProperty so the next AppInstalled event sees the
                // new choice.
                startupOptions.IsAutoLaunchAfterInstall = value;
                SetProperty(ref isAutoLaunch, value);
            }
        }

        #endregion - Public Properties -

        public MainWindowViewModel(ILogger log, IInstallerHub installerHub, IPopupService popupService, KinesisBigDataClient kinesisBigDataClient, StartupOption startupOptions, ToastNotificationHelper toastNotificationHelper, InstallingAppListDropdownViewModel installingAppListDropdownViewModel)
        {
            this.log = log;
            this.installerHub = installerHub;
            this.popupService = popupService;
            this.kinesisBigDataClient = kinesisBigDataClient;
            this.startupOptions = startupOptions;
            this.toastNotificationHelper = toastNotificationHelper;
            this.InstallingAppListDropdownViewModel = installingAppListDropdownViewModel;
            // ObservableRecipient calls OnActivated when IsActive becomes true, so all
            // subscriptions are in place once the constructor finishes.
            this.IsActive = true;
        }

        /// <summary>
        /// Activates the dropdown view model as well, then subscribes to hub events and toast
        /// clicks; OnDeactivated must remove exactly this set.
        /// </summary>
        protected override void OnActivated()
        {
            InstallingAppListDropdownViewModel.IsActive = true;

            installerHub.IxtelinDeviceConnected += InstallerHub_IxtelinDeviceConnected;
            installerHub.AppInstalled += InstallerHub_AppInstalled;
            installerHub.AppInstallStatusChanged += InstallerHub_AppInstallStatusChanged;
            installerHub.AppLaunched += InstallerHub_AppLaunched;
            installerHub.AppUninstalled += InstallerHub_AppUninstalled;
            installerHub.InstallingAppRemoved += InstallerHub_InstallingAppRemoved;
            ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;
            base.OnActivated();
        }

        protected override void OnDeactivated()
        {
            InstallingAppListDropdownViewModel.IsActive = false;

            installerHub.IxtelinDeviceConnected -= InstallerHub_IxtelinDeviceConnected;
            installerHub.AppInstalled -= InstallerHub_AppInstalled;
            installerHub.AppInstallStatusChanged -= InstallerHub_AppInstallStatusChanged;
            installerHub.AppLaunched -= InstallerHub_AppLaunched;
            installerHub.AppUninstalled -= InstallerHub_AppUninstalled;
            installerHub.InstallingAppRemoved -= InstallerHub_InstallingAppRemoved;
            ToastNotificationManagerCompat.OnActivated -= ToastNotificationManagerCompat_OnActivated;
            base.OnDeactivated();
        }

        /// <summary>
        /// Chooses the error toast for a failed app; statuses other than download or install
        /// failure produce nothing.
        /// </summary>
        private void InstallerHub_AppInstallStatusChanged(object sender, AppInstallStatusChangedArgs e)
        {
            if (e.App == null)
            {
                return;
            }

            // Hub events are marshalled onto the UI dispatcher before any toast or window state is
            // touched.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var status = e.App.InstallStatus;
                if (status.IsDownloadFailed())
                {
                    var errorCode = e.App.InstallerErrorCode;
                    // These three server-side codes get the ServerAccessUnavailable toast with
                    // retry/cancel; any other download error falls through to UnknownError.
                    if (errorCode == InstallerErrorCodes.DownloadServerError_CDN ||
                        errorCode == InstallerErrorCodes.FileNotFoundError_CDN ||
                        errorCode == InstallerErrorCodes.DownloadServerError_IM)
                    {
                        toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName,
                           Config.ToastIconForServerUnavailable, IxtelinInstallerToastType.ServerAccessUnavailable);
                    }
                    else
                    {
                        toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName,
                           Config.ToastIconForUnknownError, IxtelinInstallerToastType.UnknownError);
                    }
                }
                else if (status.IsInstallFailed())
                {
                    toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName,
                           Config.ToastIconForUnknownError, IxtelinInstallerToastType.UnknownError);
                }
            });
        }

        /// <summary>
        /// Handles a finished install, update or repair: toast first, then optional auto-launch
        /// with telemetry, then the reboot check.
        /// </summary>
        private void InstallerHub_AppInstalled(object sender, AppInstalledArgs e)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                log.LogDebug("e.App.IconLocalPath:" + e.App.DefaultToastIconLocalPath);
                // The flags are tested in order install, update, repair; only the first true one
                // produces a toast, and none may match.
                if (e.IsInstall)
                {
                    toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName,
                        e.App.DefaultToastIconLocalPath, IxtelinInstallerToastType.InstallationCompleted);
                }
                else if (e.IsUpdate)
                {
                    toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName,
                        e.App.DefaultToastIconLocalPath, IxtelinInstallerToastType.UpdateCompleted);
                }
                else if (e.IsRepair)
                {
                    toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName,
                        e.App.DefaultToastIconLocalPath, IxtelinInstallerToastType.RepairCompleted);
                }

                // Auto-launch starts the app and records a launch event regardless of which flag
                // was set.
                if (startupOptions.IsAutoLaunchAfterInstall)
                {
                    installerHub.Launch(e.App.InternalName);
                    var promoteMethod = BigDataHelper.GetPromoteMethod(e.App.InternalName, startupOptions.AppInternalName);
                    // Case-insensitive compare: if the installer was started for "AppA" and "appa"
                    // finished, the event is FirstInstall; any other app counts as
                    // OtherProductApps.
                    if (e.App.InternalName.ToLower() == startupOptions.AppInternalName.ToLower())
                    {
                        // The first install
                        SendBigData(IxtelinEventCategory.FirstInstall, IxtelinEventAction.Launch, promoteMethod, e.App.InternalName);

                    }
                    else
                    {
                        // Others
                        SendBigData(IxtelinEventCategory.OtherProductApps, IxtelinEventAction.Launch, promoteMethod, e.App.InternalName);
                    }

                }
                // Only the first app needing a reboot is kept; later ones are ignored until the
                // popup has been shown and the field cleared.
                if (e.App.InstallerErrorCode == InstallerErrorCodes.Reboot && needRebootApp == null)
                    needRebootApp = e.App;
                // Called after every install event so the pending reboot is shown as soon as the
                // last install finishes.
                ShowRebootPopupIfNeeded();
            });

        }

        private void InstallerHub_AppLaunched(object sender, AppLaunchedArgs e)
        {
        }

        private void InstallerHub_AppUninstalled(object sender, AppUninstalledArgs e)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The uninstall logo is a cached file named after the app, e.g. internal name
                // "foo" gives "foo_toast_uninstall.png" in the icon cache folder.
                string appCacheLogo = Path.Combine(Application.Current.Properties["AppIconCachePath"].ToString(), e.App.InternalName + "_toast_uninstall.png");
                toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName,
                        appCacheLogo, IxtelinInstallerToastType.UninstallationCompleted);

                if (e.App.InstallerErrorCode == InstallerErrorCodes.Reboot && needRebootApp == null)
                    needRebootApp = e.App;
                ShowRebootPopupIfNeeded();
            });
        }

        private void InstallerHub_InstallingAppRemoved(object sender, InstallingAppRemovedArgs e)
        {
            var status = e.App.InstallStatus;
            // A removed app that neither succeeded nor ended as SilentInstallManual triggers no
            // install event, so the pending reboot is rechecked here instead.
            if (needRebootApp != null && status != InstallStatus.Success && status != InstallStatus.SilentInstallManual)
            {
                // It exists the rebooPopup but InstallStaus is not Success,We still need to display the popup.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ShowRebootPopupIfNeeded();
                });
            }
        }

        private void InstallerHub_IxtelinDeviceConnected(object sender, IxtelinDeviceEventArgs args)
        {
        }

        /// <summary>
        /// Runs when the user clicks a toast or one of its buttons; the argument string holds the
        /// key/value pairs set on the button.
        /// </summary>
        private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
        {
            if (e.Argument != null)
            {

                var settings = ToastArguments.Parse(e.Argument);

                // Keys are checked in this order and only the first match acts; any other key,
                // such as RestartLater, UnknownClose or the body's "action" argument, does
                // nothing.
                if (settings.Contains(IxtelinInstallerToastActionType.Restart.ToString()))
                {
                    installerHub.Reboot();
                }
                else if (settings.Contains(IxtelinInstallerToastActionType.NetworkRetry.ToString()))
                {
                    // The value is the internal name stored on the button when the toast was
                    // built.
                    var appIntName = settings.Get(IxtelinInstallerToastActionType.NetworkRetry.ToString());
                    installerHub.InstallAsync(appIntName);
                }
                else if (settings.Contains(IxtelinInstallerToastActionType.NetworkCancelInstall.ToString()))
                {
                    var appIntName = settings.Get(IxtelinInstallerToastActionType.NetworkCancelInstall.ToString());
                    installerHub.Cancel(appIntName);
                }
                else if (settings.Contains(IxtelinInstallerToastActionType.UnknownRetry.ToString()))
                {
                    var appIntName = settings.Get(IxtelinInstallerToastActionType.UnknownRetry.ToString());
                    installerHub.InstallAsync(appIntName);
                }
            }
        }

        /// <summary>
        /// The app is pending Restart,and all other app's installation/Update/Uninstall is done.show pop to indacate user to reboot
        /// </summary>
        private async void ShowRebootPopupIfNeeded()
        {
            // Reads the pending app into a local so the field can be cleared while the toast and
            // popup still use it.
            var app = needRebootApp;
            if (app == null)
                return;

            // While any app is still installing, the field stays set so a later event can try
            // again; otherwise it is cleared first so a second call cannot show the popup twice.
            if (installerHub.GetInstallingApps().Any())
                return;
            else
                needRebootApp = null;
            // show toasts to inform user pc need to restart 
            toastNotificationHelper.SendToastNotification(app.PublicName, app.InternalName,
                    Config.ToastIconForRestartRequired, IxtelinInstallerToastType.RestartRequired);
            // The machine reboots only if the popup returns true.
            if (await popupService.ShowGreenRestartRequiredAsync())
                installerHub.Reboot();
        }

        private void HandleRetry()
        {

        }

        public static Version GetAsmVersion()
            => new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);

        /// <summary>
        /// Forwards to BigDataHelper with the shared logger, client and startup options, a Null
        /// social platform and two null trailing values.
        /// </summary>
        private async Task SendBigData(IxtelinEventCategory ixtelinEventCategory, IxtelinEventAction ixtelinEventAction, IxtelinEventPromoteMethod ixtelinEventPromoteMethod, string appInternalName)
        {
            await BigDataHelper.SendBigData(log, kinesisBigDataClient, startupOptions, ixtelinEventCategory, ixtelinEventAction, ixtelinEventPromoteMethod,
                        appInternalName, IxtelinSocialPlatform.Null, null, null);
        }

    }
}
