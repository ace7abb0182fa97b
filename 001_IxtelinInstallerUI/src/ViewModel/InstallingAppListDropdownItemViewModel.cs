/*
 * Backs one row of a dropdown that lists apps being downloaded or installed, turning the live
 * status, progress and error code of one local app into the progress bar, messages, error texts
 * and a single function button. Each getter reads the app's state at the moment it is read, and
 * falls back to design-mode placeholders or empty values when there is no app. The button's
 * meaning depends on status: it pauses and asks for confirmation, resumes, retries, or launches,
 * and the confirmation's Yes calls Cancel. While activated, the view model listens to the
 * installer hub's status and progress events for its own app and raises change notifications on
 * the UI dispatcher. RequestCloseParentPopup asks the owner to close the dropdown once an action
 * is finished.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Language.Service;
using Ixtelin.Installer.UI.Resources.Images;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Ixtelin.Installer.Core.Common;

namespace Ixtelin.Installer.UI.ViewModel
{
    /// <summary>
    /// View model for InstallingAppListItem.
    /// </summary>
    public class InstallingAppListDropdownItemViewModel : ObservableRecipient
    {
        /// <summary>
        /// Used to record failed hub calls, which are caught rather than rethrown.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Source of the status and progress events and target of every user action; the
        /// subscriptions in OnActivated and OnDeactivated are skipped when it is null.
        /// </summary>
        private readonly IInstallerHub _installerHub;

        /// <summary>
        /// The app shown by this row. Status and progress are read from it on each property read,
        /// so nothing here caches them.
        /// </summary>
        private readonly IxtelinLocalApp _localProduct;
        private readonly string _langTag;
        private readonly Themes _theme;
        /// <summary>
        /// Read once at construction; when true, several getters return sample values so the
        /// designer shows a filled-in row.
        /// </summary>
        private readonly bool _isDesignMode;
        /// <summary>
        /// Captured at construction because hub events may arrive on other threads and the property
        /// notifications must be raised on the UI thread.
        /// </summary>
        private readonly Dispatcher _uiDispatcher;

        /// <summary>
        /// Backing field for IsCancelPopupOpen; closing the popup can trigger a resume.
        /// </summary>
        private bool _isCancelPopupOpen;
        /// <summary>
        /// Passed with the startup options to BigDataHelper when an analytics event is sent.
        /// </summary>
        private KinesisBigDataClient kinesisBigDataClient;
        /// <summary>
        /// Its AppInternalName is compared with this row's app to choose which analytics event to
        /// send.
        /// </summary>
        private StartupOption startupOptions;

        /// <summary>
        /// The command to be executed when fundButton is clicked.
        /// </summary>
        private RelayCommand _funcButtonCommand;

        /// <summary>
        /// The command to be executed when the Cancel Yes clicked.
        /// </summary>
        private RelayCommand _cancelCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallingAppListDropdownItemViewModel"/> class.
        /// </summary>
        public InstallingAppListDropdownItemViewModel(IxtelinLocalApp localProduct, ILogger logger, IInstallerHub installerHub, string langTag, Themes theme, KinesisBigDataClient kinesisBigDataClient, StartupOption startupOptions)
        {
            _logger = logger;
            _installerHub = installerHub;

            _localProduct = localProduct;
            _langTag = langTag;
            _theme = theme;
            _isDesignMode = DesignerHelper.IsDesignMode;
            // Application.Current must exist when this constructor runs, since its dispatcher is
            // taken here.
            _uiDispatcher = Application.Current.Dispatcher;
            this.kinesisBigDataClient = kinesisBigDataClient;
            this.startupOptions = startupOptions;
        }

        /// <summary>
        /// Gets the Uri of the product icon.
        /// </summary>
        public Uri AppIcon
        {
            get
            {
                // Prefers the locally stored icon file when the path is set and the file exists,
                // then the app's Icon Uri, then ImageUris.Empty.
                if (_localProduct?.IconLocalPath != null)
                {
                    if (File.Exists(_localProduct?.IconLocalPath))
                    {
                        return new Uri(_localProduct.IconLocalPath);
                    }
                }
                return _localProduct?.Icon ?? ImageUris.Empty;
            }
        }

        /// <summary>
        /// Gets the internal name of the product.
        /// </summary>
        public string AppInternalName => _localProduct?.InternalName;

        /// <summary>
        /// Gets the publish name of the product.
        /// </summary>
        public string AppPublicName => _localProduct?.PublicName;
        /// <summary>
        /// Gets the Progress Percentage of Downloading.
        /// </summary>
        public double ProgressPercentage
        {
            get
            {
                if (_localProduct != null)
                {
                    // The status picks the progress field: the waiting, downloading and
                    // download-failed states use the download percentage, and the matching install
                    // states use the install percentage. The value is a fraction, which
                    // RightMessage multiplies by 100.
                    InstallStatus installStaus = _localProduct.InstallStatus;
                    InstallProgress installProgress = _localProduct.InstallProgress;
                    if (InstallStatusExtensions.IsWaitForDownload(installStaus) ||
                        InstallStatusExtensions.IsDownloading(installStaus) ||
                        InstallStatusExtensions.IsDownloadFailed(installStaus))
                    {
                        return installProgress.DownloadProgressPercentage;
                    }
                    else if (InstallStatusExtensions.IsWaitForInstall(installStaus) ||
                        InstallStatusExtensions.IsInstalling(installStaus) ||
                        InstallStatusExtensions.IsInstallFailed(installStaus))
                    {
                        return installProgress.InstallProgressPercentage;
                    }
                }
                // Reached when there is no app or its status is in neither group; the designer
                // then shows a half-filled bar.
                if (_isDesignMode)
                {
                    return 0.5;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the progress bar is visible.
        /// </summary>
        public bool IsProgressVisible
        {
            get
            {
                bool result = false;
                if (_localProduct != null)
                {
                    InstallStatus installStaus = _localProduct.InstallStatus;
                    // The bar shows only in the four active phases. Failed states still give a
                    // ProgressPercentage, but the bar is hidden.
                    result = InstallStatusExtensions.IsWaitForDownload(installStaus) ||
                        InstallStatusExtensions.IsDownloading(installStaus) ||
                        InstallStatusExtensions.IsWaitForInstall(installStaus) ||
                        InstallStatusExtensions.IsInstalling(installStaus);
                }
                if (_isDesignMode)
                {
                    result = true;
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the message text on the left of the progress bar.
        /// </summary>
        public string LeftMessage
        {
            get
            {
                if (_localProduct != null)
                {
                    InstallStatus installStaus = _localProduct.InstallStatus;
                    string langItemName = null;
                    // Maps the status to a language key. The checks run in order, so the first one
                    // that matches decides the text.
                    if (InstallStatusExtensions.IsWaitForDownload(installStaus))
                    {
                        langItemName = "Install_WaitForDownload";
                    }
                    else if (InstallStatusExtensions.IsDownloading(installStaus))
                    {
                        langItemName = "Install_Downloading";
                    }
                    else if (InstallStatusExtensions.IsWaitForInstall(installStaus))
                    {
                        langItemName = "Install_WaitForInstall";
                    }
                    else if (InstallStatusExtensions.IsInstalling(installStaus))
                    {
                        // An install in the update range is either a repair or an update,
                        // depending on IsRepair. For example, installed 1.2 with 1.2 installing
                        // gives Repairing, and with 1.3 installing gives Updating.
                        if (InstallStatusExtensions.IsInUpdateRange(installStaus))
                        {
                            if (IsRepair())
                            {
                                langItemName = "Uninstall_Status_Repairing";
                            }
                            else
                            {
                                langItemName = "Install_Updating";
                            }
                        }
                        else
                        {
                            langItemName = "Install_Installing";
                        }
                    }
                    else if (InstallStatusExtensions.IsPaused(installStaus))
                    {
                        langItemName = "Install_Paused";
                    }
                    else if (InstallStatusExtensions.IsCancelling(installStaus))
                    {
                        langItemName = "Install_Cancelling";
                    }
                    else if (InstallStatusExtensions.IsReadyToLaunch(installStaus))
                    {
                        langItemName = "Install_Done";
                    }
                    // Statuses with no key here, such as the failed ones, give "Unknown" outside
                    // design mode. IsLeftRightMessageVisible hides the message in those states.
                    if (!string.IsNullOrEmpty(langItemName))
                    {
                        return LanguageService.GetText(langItemName);
                    }
                }
                if (_isDesignMode)
                {
                    return "Installing...";
                }
                return "Unknown";
            }
        }

        /// <summary>
        /// Gets the message text on the right of the progress bar.
        /// </summary>
        public string RightMessage
        {
            get
            {
                if (_localProduct != null)
                {
                    InstallStatus installStaus = _localProduct.InstallStatus;
                    InstallProgress installProgress = _localProduct.InstallProgress;
                    // During download the right text is "downloaded/total", with both byte counts
                    // formatted by ByteConverter.
                    if (InstallStatusExtensions.IsWaitForDownload(installStaus) ||
                        InstallStatusExtensions.IsDownloading(installStaus))
                    {
                        return $"{ByteConverter.Format(installProgress.DownloadedBytes)}/{ByteConverter.Format(installProgress.TotalDownloadBytes)}";
                    }
                    else if (InstallStatusExtensions.IsWaitForInstall(installStaus) ||
                        InstallStatusExtensions.IsInstalling(installStaus))
                    {
                        // During install the fraction becomes a whole percent: 0.426 gives 42.6,
                        // which rounds to "43%". Math.Round rounds a midpoint to the even value by
                        // default, so 42.5 gives "42%".
                        return $"{Math.Round(installProgress.InstallProgressPercentage * 100, 0)}%";
                    }
                }
                if (_isDesignMode)
                {
                    return "50%";
                }
                // Other statuses leave the right text empty.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the message text on the left and right of the progress bar is visible.
        /// </summary>
        public bool IsLeftRightMessageVisible
        {
            get
            {
                bool result = false;
                if (_localProduct != null)
                {
                    InstallStatus installStaus = _localProduct.InstallStatus;
                    // Hidden when the app is ready to launch and in both failed states, which are
                    // the states where IsError is true.
                    result = !InstallStatusExtensions.IsReadyToLaunch(installStaus) && !InstallStatusExtensions.IsDownloadFailed(installStaus) && !InstallStatusExtensions.IsInstallFailed(installStaus);
                }
                if (_isDesignMode)
                {
                    result = true;
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the title text of the error message.
        /// </summary>
        public string ErrorTitle
        {
            get
            {
                if (_localProduct != null)
                {
                    // Network-type failures share one title, disk space has its own title, and
                    // every other code uses the unknown-error title.
                    InstallerErrorCodes errorCode = _localProduct.InstallerErrorCode;
                    string result;
                    if (errorCode == InstallerErrorCodes.NoDiskSpace)
                    {
                        result = LanguageService.GetText("Install_InsufficientStorageSpace");
                    }
                    else if (errorCode == InstallerErrorCodes.PackageDownloadFailed ||
                        errorCode == InstallerErrorCodes.ChecksumFailedException ||
                        errorCode == InstallerErrorCodes.NetworkNotReachable)
                    {
                        result = LanguageService.GetText("Toast_Notification_Server_Unavailable_Title");
                    }
                    else
                    {
                        result = LanguageService.GetText("Toast_Notification_Unknown_Error_Title");
                    }
                    return result;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the first message text of the error message.
        /// </summary>
        public string ErrorMessage1
        {
            get
            {
                if (_localProduct != null)
                {
                    InstallerErrorCodes errorCode = _localProduct.InstallerErrorCode;
                    string result;
                    if (errorCode == InstallerErrorCodes.NoDiskSpace)
                    {
                        result = LanguageService.GetText("Install_InsufficientStorageSpaceDescription");
                    }
                    else if (errorCode == InstallerErrorCodes.PackageDownloadFailed ||
                       errorCode == InstallerErrorCodes.ChecksumFailedException ||
                       errorCode == InstallerErrorCodes.NetworkNotReachable)
                    {
                        result = LanguageService.GetText("Toast_Notification_Server_Unavailable_Message");
                    }
                    else
                    {
                        // Only the unknown-error text carries the numeric code, formatted from the
                        // enum's integer value. A code of 1234 gives "... (Error Code: 1234)".
                        result = LanguageService.GetText("Toast_Notification_Unknown_Error_Message") + string.Format(" (Error Code: {0})", (int)errorCode);
                    }
                    return result;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the second message text of the error message.
        /// </summary>
        public string ErrorMessage2
        {
            get
            {
                if (_localProduct != null)
                {
                    string result;
                    // Only the disk-space error has a second line. It shows the app's total size
                    // as required space next to the space available now, joined by "  |  ". Other
                    // codes give an empty string, and there is null only when there is no app.
                    if (_localProduct.InstallerErrorCode == InstallerErrorCodes.NoDiskSpace)
                    {
                        // Queried again on each read, so the available figure follows the disk as
                        // the user frees space.
                        long availableSpace = EnvironmentVar.GetAvailableSpace("");
                        long requiredSpace = _localProduct.AppTotalSize;
                        string requiredSpaceStr = LanguageService.GetText("Install_InsufficientStorageSpaceRequiredSpace", TextCases.Original, ByteConverter.Format(requiredSpace));
                        string availableSpaceStr = LanguageService.GetText("Install_InsufficientStorageSpaceAvailableSpace", TextCases.Original, ByteConverter.Format(availableSpace));
                        result = requiredSpaceStr + "  |  " + availableSpaceStr;
                    }
                    else
                    {
                        result = string.Empty;
                    }
                    return result;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the download or install has failed.
        /// </summary>
        public bool IsError
        {
            get
            {
                if (_localProduct != null)
                {
                    InstallStatus installStaus = _localProduct.InstallStatus;
                    // Driven by status alone. InstallerErrorCode only selects the error texts.
                    return InstallStatusExtensions.IsDownloadFailed(installStaus) || InstallStatusExtensions.IsInstallFailed(installStaus);
                }
                return false;
            }
        }
        /// <summary>
        /// Gets a value indicating whether the product is ready to launch.
        /// </summary>
        public bool IsReadyToLaunch
        {
            get
            {
                return _localProduct != null && InstallStatusExtensions.IsReadyToLaunch(_localProduct.InstallStatus);
            }
        }

        /// <summary>
        /// Gets the text of the funcButton.
        /// </summary>
        public string FuncButtonText
        {
            get
            {
                if (_localProduct != null)
                {
                    InstallStatus installStaus = _localProduct.InstallStatus;
                    string langItemName = null;
                    // All four active phases show Cancel, paused shows Continue, both failed
                    // states show Retry and ready shows Launch. The text is upper-cased by the
                    // language service.
                    if (InstallStatusExtensions.IsWaitForDownload(installStaus) || InstallStatusExtensions.IsWaitForInstall(installStaus) || InstallStatusExtensions.IsDownloading(installStaus) || InstallStatusExtensions.IsInstalling(installStaus))
                    {
                        langItemName = "Install_Cancel";
                    }
                    else if (InstallStatusExtensions.IsPaused(installStaus))
                    {
                        langItemName = "Install_Continue";
                    }
                    else if (InstallStatusExtensions.IsDownloadFailed(installStaus) || InstallStatusExtensions.IsInstallFailed(installStaus))
                    {
                        langItemName = "Install_Retry";
                    }
                    else if (InstallStatusExtensions.IsReadyToLaunch(installStaus))
                    {
                        langItemName = "Install_Launch";
                    }
                    if (!string.IsNullOrEmpty(langItemName))
                    {
                        return LanguageService.GetText(langItemName, TextCases.Upper);
                    }
                }
                if (_isDesignMode)
                {
                    return "Cancel";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the funcButton is enable.
        /// </summary>
        public bool IsFuncButtonEnable
        {
            get
            {
                bool result = false;
                if (_localProduct != null)
                {
                    // Disabled while installing, so the Cancel text shows but cannot be clicked in
                    // that phase. FuncButtonExecute has no branch for installing either.
                    result = !InstallStatusExtensions.IsInstalling(_localProduct.InstallStatus);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the funcButton background is Highlight.
        /// </summary>
        public bool IsFuncButtonHighlight
        {
            get
            {
                bool result = false;
                if (_localProduct != null)
                {
                    InstallStatus installStaus = _localProduct.InstallStatus;
                    // The highlighted button marks the states that need the user's action: a retry
                    // after a failure, or a launch.
                    result = InstallStatusExtensions.IsDownloadFailed(installStaus) || InstallStatusExtensions.IsInstallFailed(installStaus) || InstallStatusExtensions.IsReadyToLaunch(installStaus);
                }
                return result;
            }
        }
        /// <summary>
        /// Gets or sets a value indicating whether is show cancel popup.
        /// </summary>
        public bool IsCancelPopupOpen
        {
            get { return _isCancelPopupOpen; }
            set
            {
                // SetProperty returns false when the value does not change; then nothing is raised
                // and nothing is resumed.
                if (!SetProperty(ref _isCancelPopupOpen, value))
                {
                    return;
                }
                // restore if cloce cancel popup. when click no
                if ((!value) && _localProduct != null)
                {
                    // Runs on the thread pool and is not awaited, so the setter returns at once. A
                    // failed Resume is logged inside the task.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(500);
                        string internalName = _localProduct.InternalName;
                        if (InstallStatusExtensions.IsPaused(_localProduct.InstallStatus))
                        {
                            try
                            {
                                _installerHub.Resume(internalName);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Resume " + internalName + " failed.");
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Gets the FuncButtonCommand.
        /// </summary>
        public RelayCommand FuncButtonCommand
        {
            get
            {
                // Created on first access and reused after that, so bindings get the same command
                // instance.
                if (_funcButtonCommand == null)
                {
                    _funcButtonCommand = new RelayCommand(FuncButtonExecute);
                }
                return _funcButtonCommand;
            }
        }

        /// <summary>
        /// Method to excute when clike funcButton.
        /// </summary>
        public async void FuncButtonExecute()
        {
            // The action is chosen from the status read at click time. The method is async void,
            // so each branch catches and logs its own failures rather than letting them escape.
            if (_localProduct != null)
            {
                string appInternalName = _localProduct.InternalName;
                InstallStatus installStaus = _localProduct.InstallStatus;
                // For the phases before install, the confirmation popup opens first and then the
                // work is paused. The popup's close handler resumes the work, and its Yes calls
                // Cancel. The installing phase is not part of this branch.
                if (InstallStatusExtensions.IsWaitForDownload(installStaus) || InstallStatusExtensions.IsDownloading(installStaus) || InstallStatusExtensions.IsWaitForInstall(installStaus))
                {
                    IsCancelPopupOpen = true;
                    _installerHub.Pause(appInternalName);
                }
                else if (InstallStatusExtensions.IsPaused(installStaus))
                {
                    try
                    {
                        // A failed Resume is logged, and the dropdown still closes afterwards.
                        _installerHub.Resume(appInternalName);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Resume " + appInternalName + " failed.");
                    }
                }
                else if (InstallStatusExtensions.IsDownloadFailed(installStaus) || InstallStatusExtensions.IsInstallFailed(installStaus))
                {
                    try
                    {
                        // Retry starts a full install again, not a checksum-only one. It is
                        // awaited, so the dropdown closes only after the call ends or fails.
                        await _installerHub.InstallAsync(appInternalName, isChecksumOnly: false, null, null, false);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Retry " + appInternalName + " failed.");
                    }
                }
                else if (InstallStatusExtensions.IsReadyToLaunch(installStaus))
                {
                    try
                    {
                        IxtelinEventPromoteMethod promoteMethod;
                        // The promote method is derived from this app and the app the installer
                        // was started for, and goes with the analytics event.
                        promoteMethod = BigDataHelper.GetPromoteMethod(appInternalName, startupOptions.AppInternalName);

                        // The names are compared case-insensitively. Launching the app the
                        // installer was started for, on a non-uninstall startup, counts as
                        // ApplicationLaunched; any other launch counts as ProductInstalled.
                        if (appInternalName.ToLower() == startupOptions.AppInternalName.ToLower() && startupOptions.IsUninstall == false)
                        {
                            // The event task is discarded and not awaited, so Launch below runs
                            // without waiting for it.
                            _ = SendBigData(IxtelinEventCategory.Application, IxtelinEventAction.ApplicationLaunched, promoteMethod, appInternalName);
                        }
                        else
                        {
                            _ = SendBigData(IxtelinEventCategory.SupportCenterProductInstallModule, IxtelinEventAction.ProductInstalled, promoteMethod, appInternalName);
                        }


                        _installerHub.Launch(appInternalName);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Launch " + appInternalName + " failed.");
                    }
                }
                else
                {
                    // Any status not handled above, such as installing or cancelling, is only
                    // logged.
                    _logger.LogError(null, $"State error: state={installStaus}");
                }
            }
            // The dropdown closes after every action unless the confirmation popup is open at this
            // point, as it is after the pause branch, so that the popup stays visible to the user.
            if (!IsCancelPopupOpen)
            {
                // Request to close the parent popup.
                RequestCloseParentPopup?.Invoke(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Gets the CancelCommand.
        /// </summary>
        public RelayCommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    // Created on first access and reused after that, like FuncButtonCommand.
                    _cancelCommand = new RelayCommand(Cancel);
                }
                return _cancelCommand;
            }
        }
        /// <summary>
        /// Method to excute when Cancel Yes clicked.
        /// </summary>
        public void Cancel()
        {
            // Runs when the user confirms the cancel in the popup that FuncButtonExecute opened,
            // so the app was paused beforehand.
            string internalName = _localProduct.InternalName;
            try
            {
                // Canceling the app the installer was started for sends the AppUpdateCenter
                // promote method, and any other app sends ProductInstalled. The names are compared
                // case-insensitively, and the event is not awaited.
                if (AppInternalName.ToLower() == startupOptions.AppInternalName.ToLower())
                {
                    _ = SendBigData(IxtelinEventCategory.ActivityManager, IxtelinEventAction.FunctionConfirmed, IxtelinEventPromoteMethod.AppUpdateCenter, AppInternalName);
                }
                else
                {
                    _ = SendBigData(IxtelinEventCategory.ActivityManager, IxtelinEventAction.FunctionConfirmed, IxtelinEventPromoteMethod.ProductInstalled, AppInternalName);
                }

                // A failure here is logged, and the dropdown below is closed either way.
                _installerHub.Cancel(internalName);

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Cancel " + internalName + " failed.");
            }
            // Request to close the parent popup.
            RequestCloseParentPopup?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Events that need to request the closing of the parent popup.
        /// </summary>
        public event EventHandler RequestCloseParentPopup;


        /// <summary>
        /// Link events when activating viewModel.
        /// </summary>
        protected override void OnActivated()
        {
            // ObservableRecipient calls this when IsActive becomes true. Subscribing here and
            // removing the same handlers in OnDeactivated keeps the hub from holding on to an
            // inactive row.
            if (_installerHub != null)
            {
                _installerHub.AppInstallStatusChanged += _installerHub_AppInstallStatusChanged;
                _installerHub.AppInstallProgressChanged += _installerHub_AppInstallProgressChanged;
            }
            // The base method also registers this recipient with its messenger.
            base.OnActivated();
        }
        /// <summary> 
        /// Undo the link method activated.
        /// </summary>
        protected override void OnDeactivated()
        {
            if (_installerHub != null)
            {
                // Removes exactly the two handlers added in OnActivated; otherwise a deactivated
                // row would keep reacting to hub events.
                _installerHub.AppInstallStatusChanged -= _installerHub_AppInstallStatusChanged;
                _installerHub.AppInstallProgressChanged -= _installerHub_AppInstallProgressChanged;
            }
            base.OnDeactivated();
        }

        /// <summary>
        /// Method to execute when program status changes.
        /// </summary>
        private void _installerHub_AppInstallStatusChanged(object sender, AppInstallStatusChangedArgs e)
        {
            // The hub reports every app, so only events for this row's app pass. This name check
            // is case-sensitive, unlike the one in IsRepair.
            if (_localProduct != null && e.App.InternalName == _localProduct.InternalName)
            {
                _ = _uiDispatcher.BeginInvoke(() =>
                  {
                      // A null property name tells bindings that all properties changed, since a
                      // status change affects nearly every getter. BeginInvoke queues this on the
                      // UI thread without blocking the hub's thread.
                      OnPropertyChanged(propertyName: null);
                  });
            }
        }
        /// <summary> 
        /// Method to execute when the program download/install progress changes.
        /// </summary>
        private void _installerHub_AppInstallProgressChanged(object sender, AppInstallProgressChangedArgs e)
        {
            if (_localProduct != null && e.App.InternalName == _localProduct.InternalName)
            {
                _ = _uiDispatcher.BeginInvoke(() =>
                  {
                      // Progress changes only what these two getters compute, so only they are
                      // raised; the other properties depend on status.
                      OnPropertyChanged("ProgressPercentage");
                      OnPropertyChanged("RightMessage");
                  });
            }
        }
        private bool IsRepair()
        {
            // Looks the app up case-insensitively in both the installed list and the installing
            // list. A null list yields null through the null-conditional operator.
            IxtelinLocalApp installedApp = _installerHub.GetInstalledApps()?.FirstOrDefault(p => p.InternalName.ToLower() == _localProduct.InternalName.ToLower());
            IxtelinLocalApp installingApp = _installerHub.GetInstallingApps()?.FirstOrDefault(p => p.InternalName.ToLower() == _localProduct.InternalName.ToLower());

            // A repair is when both entries exist with equal Version. A missing entry or a
            // different version means it is not a repair.
            if (installingApp != null && installedApp != null && installingApp.Version == installedApp.Version)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wraps BigDataHelper with this row's logger, client and startup options, with no social
        /// platform and no extra values. Callers discard the returned task.
        /// </summary>
        private async Task SendBigData(IxtelinEventCategory ixtelinEventCategory, IxtelinEventAction ixtelinEventAction, IxtelinEventPromoteMethod ixtelinEventPromoteMethod, string appInternalName)
        {
            await BigDataHelper.SendBigData(_logger, kinesisBigDataClient, startupOptions, ixtelinEventCategory, ixtelinEventAction, ixtelinEventPromoteMethod, appInternalName, IxtelinSocialPlatform.None, null, null);
        }
    }
}
