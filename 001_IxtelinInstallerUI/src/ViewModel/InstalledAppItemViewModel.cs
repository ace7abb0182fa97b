/*
 * View model for one installed-application row. It combines a local install record (LocalApp) with
 * an optional server catalog record (ServerApp) and turns them into bindable visibility flags,
 * localized status and error text, and progress values. It also exposes five commands that act
 * only on this row's app, plus a learn-more command. Once activated, it subscribes to installer
 * hub events; each handler ignores other apps and posts status changes to the UI dispatcher
 * through UpdateAppStatus. That method raises a change with a null property name, so every derived
 * property is read again, and the overridden OnPropertyChanged asks every command to re-check
 * whether it can run. A shared update/repair record, keyed by lowercased internal name, controls
 * whether the launch button shows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Common;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Install;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Error;
using Ixtelin.Installer.UI.Language.Service;
using ByteConverter = Ixtelin.Installer.Core.Common.ByteConverter;

namespace Ixtelin.Installer.UI.ViewModel
{
    public class InstalledAppItemViewModel : ObservableRecipient
    {
        /// <summary>
        /// Captured from the current WPF application in the constructor. Hub handlers, which may
        /// run on other threads, post status and progress work through it so that property changes
        /// and command notifications happen on the UI thread.
        /// </summary>
        private readonly Dispatcher uiDispatcher;
        private readonly IInstallerHub installerHub;
        private IPopupService popupService;
        private readonly ILogger log;

        /// <summary>
        /// Shared record keyed by lowercased internal name. A true entry is required for
        /// IsLaunchButtonVisible. InstallerHub_AppInstalled writes true, and UpdateAppStatus writes
        /// false after a successful uninstall.
        /// </summary>
        private UpdateRepairRecordService updateRepairRecordService;

        /// <summary>
        /// Only IsOfflineMode is read, by Repair and CanRepair.
        /// </summary>
        private StartupOption startupOptions;

        private IxtelinServerApp? serverApp = null;

        private IxtelinLocalApp? localApp = null;

        /// <summary>
        /// SetProperty raises a change only for ServerApp itself. Dependent flags such as
        /// IsUpdateButtonVisible refresh only when a null-name change is raised, through
        /// activation, a hub event or TriggerAppPropertiesChange.
        /// </summary>
        public IxtelinServerApp? ServerApp
        {
            get => serverApp;

            set => SetProperty(ref serverApp, value);
        }

        public IxtelinLocalApp? LocalApp
        {
            get => localApp;

            set => SetProperty(ref localApp, value);
        }

        /// <summary>
        /// Uses the local record's icon path when it has one. Otherwise it builds "&lt;internal
        /// name&gt;.png" under the application-wide AppIconCachePath property; for example,
        /// internal name "abc" gives "&lt;cache dir&gt;\abc.png". Returns null when there is no
        /// local app, and the fallback needs that application property to be present.
        /// </summary>
        public string? AppIconPath
        {
            get
            {
                if (LocalApp == null)
                {
                    return null;
                }

                if (!string.IsNullOrEmpty(LocalApp.IconLocalPath))
                {
                    return LocalApp.IconLocalPath;
                }
                else
                {
                    return System.IO.Path.Combine(global::System.Windows.Application.Current.Properties["AppIconCachePath"].ToString(), LocalApp.InternalName + ".png");
                }
            }
        }

        /// <summary>
        /// Maps the install status to a localization key. Settled states show either the
        /// update-available text or the plain version text, depending on whether the server version
        /// is newer. Installing shows "updating" when the server is newer and "repairing"
        /// otherwise: local 1.2 against server 1.3 gives updating, and 1.3 against 1.3 gives
        /// repairing. Both paused states reuse the update-available key. None and any unlisted
        /// status return empty text without a lookup.
        /// </summary>
        public string InstallStatusActionString
        {
            get
            {
                if (LocalApp == null)
                {
                    return string.Empty;
                }

                string key = string.Empty;

                switch (LocalApp.InstallStatus)
                {
                    case InstallStatus.None:
                        return string.Empty;

                    case InstallStatus.DownloadFailed:
                    case InstallStatus.InstallFailed:
                    case InstallStatus.InstallSuccessful:
                    case InstallStatus.UninstallFailed:
                    case InstallStatus.UninstallSuccessful:
                    case InstallStatus.VersionDetectionFailed:
                    case InstallStatus.VersionDetectionSuccessful:
                        // A missing server record counts as "no update", so the plain version key
                        // is used.
                        if (ServerApp != null && LocalApp.Version< ServerApp.GetVersion())
                        {
                            key = "Uninstall_Status_UpdateAvailable";
                        }
                        else
                        {
                            key = "Uninstall_Status_Version";
                        }

                        break;
                    case InstallStatus.Downloading:
                        key = "Install_Downloading";
                        break;
                    case InstallStatus.Installing:
                        if (ServerApp != null && LocalApp.Version < ServerApp.GetVersion())
                        {
                            key = "Uninstall_Status_Updating";
                        }
                        else
                        {
                            key = "Uninstall_Status_Repairing";
                        }

                        break;
                    case InstallStatus.Preparing:
                    case InstallStatus.InstallPreparing:
                    case InstallStatus.VersionDetecting:
                        key = "Uninstall_Status_Waiting";
                        break;

                    case InstallStatus.Uninstalling:
                        key = "Uninstall_Status_Uninstalling";
                        break;

                    case InstallStatus.DownloadPaused:
                    case InstallStatus.InstallPaused:
                        key = "Uninstall_Status_UpdateAvailable";
                        break;
                    default:
                        return string.Empty;
                }

                return LanguageService.GetText(key);
            }
        }

        /// <summary>
        /// True only for an idle local app whose version is at least the server's, or that has no
        /// server record. For example, local 2.0 against server 2.0 shows the indicator, and local
        /// 1.9 against server 2.0 hides it.
        /// </summary>
        public bool NoUpdateIndicatorVisible => LocalApp != null && (ServerApp == null || LocalApp.Version >= ServerApp.GetVersion()) && !IsDoingSomething;

        /// <summary>
        /// Shown only in a settled state (installed, any IsFailedStatus state, or InstallPaused)
        /// and only when the server version is newer. DownloadPaused is not among these states, so
        /// this indicator stays hidden during that pause.
        /// </summary>
        public bool IsUpdateAvailableIndicatorVisible
        {
            get
            {
                if (LocalApp != null)
                {
                    if (LocalApp.InstallStatus == InstallStatus.InstallSuccessful || IsFailedStatus || LocalApp.InstallStatus == InstallStatus.InstallPaused)
                    {
                        return ServerApp != null && LocalApp.Version < ServerApp.GetVersion();
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Unlike the update indicator, this ignores install status: it is true whenever both
        /// records exist and the server version is newer.
        /// </summary>
        public bool IsRepairIndicatorVisible => LocalApp != null && ServerApp != null && LocalApp.Version < ServerApp.GetVersion();

        /// <summary>
        /// The order of checks matters. With no server record the local version is shown, even when
        /// LocalApp is null. Otherwise it is hidden while the app is busy, and shown only when the
        /// local version is at least the server's.
        /// </summary>
        public bool IsLocalVersionVisible
        {
            get
            {
                if (ServerApp == null)
                {
                    return true;
                }

                if (LocalApp == null)
                {
                    return false;
                }

                if (IsDoingSomething)
                {
                    return false;
                }

                return LocalApp.Version >= ServerApp.GetVersion();
            }
        }

        /// <summary>
        /// Hidden during the active operations listed below. Preparing is not listed, so the server
        /// version can still show while preparing. Otherwise it is shown only when the server
        /// version is newer.
        /// </summary>
        public bool IsServerVersionVisible
        {
            get
            {
                if (LocalApp == null || ServerApp == null)
                {
                    return false;
                }

                switch (LocalApp.InstallStatus)
                {
                    case InstallStatus.InstallPreparing: return false;
                    case InstallStatus.Downloading: return false;
                    case InstallStatus.Installing: return false;
                    case InstallStatus.VersionDetecting: return false;
                    case InstallStatus.Uninstalling: return false;
                    default: break;
                }

                return LocalApp.Version < ServerApp.GetVersion();
            }
        }

        /// <summary>
        /// States treated as busy by NoUpdateIndicatorVisible and IsLocalVersionVisible. Resuming,
        /// Queued, Pending and the paused states do not count as busy.
        /// </summary>
        private bool IsDoingSomething
        {
            get
            {
                if (LocalApp == null)
                {
                    return false;
                }

                switch (LocalApp.InstallStatus)
                {
                    case InstallStatus.InstallPreparing: return true;
                    case InstallStatus.Preparing: return true;
                    case InstallStatus.Downloading: return true;
                    case InstallStatus.Installing: return true;
                    case InstallStatus.VersionDetecting: return true;
                    case InstallStatus.Uninstalling: return true;
                    default: break;
                }

                return false;
            }
        }

        /// <summary>
        /// Besides the three failure states, this also counts VersionDetectionSuccessful and
        /// UninstallSuccessful. Those settled states therefore enable uninstall, repair and the
        /// update indicator in the same way failures do.
        /// </summary>
        private bool IsFailedStatus
        {
            get
            {
                return LocalApp != null && (LocalApp.InstallStatus == InstallStatus.DownloadFailed || LocalApp.InstallStatus == InstallStatus.InstallFailed ||
                LocalApp.InstallStatus == InstallStatus.UninstallFailed
                || LocalApp.InstallStatus == InstallStatus.VersionDetectionFailed
                || LocalApp.InstallStatus == InstallStatus.VersionDetectionSuccessful
                || LocalApp.InstallStatus == InstallStatus.UninstallSuccessful);
            }
        }

        private bool IsPausedStatus
        {
            get
            {
                return LocalApp != null && (LocalApp.InstallStatus == InstallStatus.DownloadPaused || LocalApp.InstallStatus == InstallStatus.InstallPaused);
            }
        }

        /// <summary>
        /// Covers the preparing-to-installing stages. IsUpdateButtonVisible and
        /// IsUninstallButtonVisible both read this flag.
        /// </summary>
        public bool IsUpdatingProgressBarVisible
        {
            get
            {
                return LocalApp != null && (LocalApp.InstallStatus == InstallStatus.Installing || LocalApp.InstallStatus == InstallStatus.Downloading || LocalApp.InstallStatus == InstallStatus.Preparing || LocalApp.InstallStatus == InstallStatus.InstallPreparing);
            }
        }

        /// <summary>
        /// Covers Uninstalling and VersionDetecting, so version detection shows the uninstall bar
        /// rather than the install bar.
        /// </summary>
        public bool IsUninstallProgressBarVisible
        {
            get
            {
                return LocalApp != null && (LocalApp.InstallStatus == InstallStatus.Uninstalling || LocalApp.InstallStatus == InstallStatus.VersionDetecting);
            }
        }

        /// <summary>
        /// Needs both records, neither progress bar showing, and a server version newer than the
        /// local one.
        /// </summary>
        public bool IsUpdateButtonVisible
        {
            get
            {
                return ServerApp != null && LocalApp != null && !IsUpdatingProgressBarVisible && !IsUninstallProgressBarVisible &&
                    LocalApp.Version < ServerApp.GetVersion();
            }
        }

        /// <summary>
        /// Visibility includes Resuming, Installing and Uninstalling, while CanCancel accepts a
        /// different set (Queued, Pending and no Installing). The button can therefore be visible
        /// while the command is disabled, for example during Installing.
        /// </summary>
        public bool IsCancelButtonVisible
        {
            get
            {
                return LocalApp != null && (LocalApp.InstallStatus == InstallStatus.Downloading ||
                    LocalApp.InstallStatus == InstallStatus.Preparing ||
                    LocalApp.InstallStatus == InstallStatus.VersionDetecting ||
                    LocalApp.InstallStatus == InstallStatus.InstallPreparing ||
                    LocalApp.InstallStatus == InstallStatus.Resuming ||
                    LocalApp.InstallStatus == InstallStatus.Installing ||
                    LocalApp.InstallStatus == InstallStatus.Uninstalling);
            }
        }

        /// <summary>
        /// The main-row repair button appears only when none of the update, launch or cancel
        /// buttons is visible. IsRepairButtonInMoreVisible is its complement whenever a local app
        /// exists.
        /// </summary>
        public bool IsRepairButtonVisible
        {
            get
            {
                return LocalApp != null && !IsUpdateButtonVisible && !IsLaunchButtonVisible && !IsCancelButtonVisible;
            }
        }

        public bool IsRepairButtonInMoreVisible
        {
            get
            {
                return LocalApp != null && !IsRepairButtonVisible;
            }
        }

        /// <summary>
        /// Depends only on the install progress bar, so it is true even when LocalApp is null.
        /// </summary>
        public bool IsUninstallButtonVisible
        {
            get
            {
                return !IsUpdatingProgressBarVisible;
            }
        }

        public bool IsLaunchTipVisible
        {
            get
            {
                return LocalApp != null && LocalApp.InstallStatus == InstallStatus.InstallSuccessful;
            }
        }

        /// <summary>
        /// Needs InstallSuccessful and a true entry under the lowercased internal name; a missing
        /// key reads as false. The entry becomes true when the AppInstalled event arrives and false
        /// after a successful uninstall.
        /// </summary>
        public bool IsLaunchButtonVisible =>
            LocalApp != null && LocalApp.InstallStatus == InstallStatus.InstallSuccessful
            && updateRepairRecordService.UpdateRepairRecord.ContainsKey(LocalApp.InternalName.ToLower()) && updateRepairRecordService.UpdateRepairRecord[LocalApp.InternalName.ToLower()];

        /// <summary>
        /// Both progress values are written on the UI thread by
        /// InstallerHub_AppInstallProgressChanged. Their setters raise only their own change.
        /// </summary>
        private double installProgressValue = 0;

        public double InstallProgressValue
        {
            get => installProgressValue;
            set => SetProperty(ref installProgressValue, value);
        }

        private double uninstallProgressValue = 0;

        public double UninstallProgressValue
        {
            get => uninstallProgressValue;
            set => SetProperty(ref uninstallProgressValue, value);
        }

        /// <summary>
        /// Shows a warning when a download or install failed, or when free disk space is not enough
        /// for the server app's total size. The disk check runs again on every read.
        /// </summary>
        public bool IsShowWarningIcon
        {
            get
            {
                if (localApp != null)
                {
                    var status = localApp.InstallStatus;
                    if (status.IsDownloadFailed() || status.IsInstallFailed())
                    {
                        return true;
                    }
                }

                if (serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(serverApp.AppTotalSize))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Differs from IsShowWarningIcon in the failed state. There, only the disk-space error
        /// code returns true; any other failure code returns false without reaching the disk check.
        /// </summary>
        public bool IsShowNoSpaceWarnning
        {
            get
            {
                if (localApp != null)
                {
                    var status = localApp.InstallStatus;
                    if (status.IsDownloadFailed() || status.IsInstallFailed())
                    {
                        var errorCode = localApp.InstallerErrorCode;
                        if (errorCode == InstallerErrorCodes.AVAILABLE_DISK_SPACE_NOT_ENOUGH)
                        {
                            return true;
                        }

                        return false;
                    }
                }

                if (serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(serverApp.AppTotalSize))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The failure state is checked first and decides by error code. The disk-space code gives
        /// the storage title, the network, latest-version and download-information codes give the
        /// server-unavailable title, and anything else gives the unknown-error title. With no
        /// failure but too little space for the server size, it gives the storage title; otherwise
        /// null. ErrorMessage follows the same branches.
        /// </summary>
        public string? ErrorTitle
        {
            get
            {
                if (localApp != null)
                {
                    var status = localApp.InstallStatus;
                    if (status.IsDownloadFailed() || status.IsInstallFailed())
                    {
                        var errorCode = localApp.InstallerErrorCode;

                        string text;

                        if (errorCode == InstallerErrorCodes.AVAILABLE_DISK_SPACE_NOT_ENOUGH)
                        {
                            text = LanguageService.GetText("Install_InsufficientStorageSpace");
                        }
                        else if (errorCode == InstallerErrorCodes.NETWORK_UNAVILIABLE ||
                            errorCode == InstallerErrorCodes.LASTEST_VERSION_MISSING ||
                            errorCode == InstallerErrorCodes.DOWNLOAD_INFOMATION_ERROR)
                        {
                            text = LanguageService.GetText("Toast_Notification_Server_Unavailable_Title");
                        }
                        else
                        {
                            text = LanguageService.GetText("Toast_Notification_Unknown_Error_Title");
                        }

                        return text;
                    }
                }

                if (serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(serverApp.AppTotalSize))
                {
                    return LanguageService.GetText("Install_InsufficientStorageSpace");
                }

                return null;
            }
        }

        public string? ErrorMessage
        {
            get
            {
                if (localApp != null)
                {
                    var status = localApp.InstallStatus;
                    if (status.IsDownloadFailed() || status.IsInstallFailed())
                    {
                        var errorCode = localApp.InstallerErrorCode;

                        string text;

                        if (errorCode == InstallerErrorCodes.AVAILABLE_DISK_SPACE_NOT_ENOUGH)
                        {
                            text = LanguageService.GetText("Install_InsufficientStorageSpaceDescription");
                        }
                        else if (errorCode == InstallerErrorCodes.NETWORK_UNAVILIABLE ||
                            errorCode == InstallerErrorCodes.LASTEST_VERSION_MISSING ||
                            errorCode == InstallerErrorCodes.DOWNLOAD_INFOMATION_ERROR)
                        {
                            text = LanguageService.GetText("Toast_Notification_Server_Unavailable_Message");
                        }
                        else
                        {
                            // Unknown errors add the numeric code. For example, code 1234 produces
                            // "<message> (Error Code: 1234)".
                            text = LanguageService.GetText("Toast_Notification_Unknown_Error_Message") + $" (Error Code: {(int)errorCode})";
                        }


                        return text;
                    }
                }

                if (serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(serverApp.AppTotalSize))
                {
                    return LanguageService.GetText("Install_InsufficientStorageSpaceDescription");
                }

                return null;
            }
        }

        /// <summary>
        /// Reads ServerApp without a null check, so it should only be bound when a server record is
        /// present. The size is formatted by ByteConverter.Format into the localized template.
        /// </summary>
        public string ErrorRequiredSpace
        {
            get
            {
                long requiredSpace = ServerApp!.AppTotalSize;

                return LanguageService.GetText("Install_InsufficientStorageSpaceRequiredSpace", ByteConverter.Format(requiredSpace));
            }
        }

        public string ErrorAvailableSpace
        {
            get
            {
                // Free space is queried and formatted again on every read, so the value can change
                // between bindings.
                long availableSpace = EnvironmentVar.GetAvailableSpace(string.Empty);
                return LanguageService.GetText("Install_InsufficientStorageSpaceAvailableSpace", ByteConverter.Format(availableSpace));
            }
        }


        #region Commands

        /// <summary>
        /// Each command takes the app internal name as its parameter. The can-execute predicates
        /// reject any name that does not match this row's local app (case-insensitive), so a
        /// command can only act on its own row's app.
        /// </summary>
        public AsyncRelayCommand<string> RepairCommand { get; }

        public AsyncRelayCommand<string> UpdateCommand { get; }

        public AsyncRelayCommand<string> UninstallCommand { get; }

        public AsyncRelayCommand<string> LaunchCommand { get; }

        public AsyncRelayCommand<string> CancelCommand { get; }


        public AsyncRelayCommand<string> LearnMoreCommand { get; }

        #endregion

        /// <summary>
        /// Must run where Application.Current is available, because the dispatcher is captured
        /// here. LearnMoreCommand gets no can-execute predicate, so it is always enabled.
        /// </summary>
        public InstalledAppItemViewModel(ILogger log, IInstallerHub installerHub, IPopupService popupService, KinesisBigDataClient kinesisBigDataClient, StartupOption startupOptions, UpdateRepairRecordService updateRepairRecordService)
        {
            this.uiDispatcher = System.Windows.Application.Current.Dispatcher;

            this.log = log;
            this.startupOptions = startupOptions;
            this.installerHub = installerHub;
            this.popupService = popupService;
            this.updateRepairRecordService = updateRepairRecordService;

            RepairCommand = new AsyncRelayCommand<string>(this.Repair, this.CanRepair);
            UpdateCommand = new AsyncRelayCommand<string>(this.Update, this.CanUpdate);
            UninstallCommand = new AsyncRelayCommand<string>(this.Uninstall, this.CanUninstall);
            LaunchCommand = new AsyncRelayCommand<string>(this.Launch, this.CanLaunch);
            CancelCommand = new AsyncRelayCommand<string>(this.Cancel, this.CanCancel);

            LearnMoreCommand = new AsyncRelayCommand<string>(this.LearnMore);
        }

        /// <summary>
        /// Subscriptions are added here rather than in the constructor, so a row only receives hub
        /// events while it is active. OnDeactivated must remove exactly the same handlers. The
        /// closing null-name change refreshes every binding and command state, since LocalApp may
        /// have been set before activation.
        /// </summary>
        protected override void OnActivated()
        {
            base.OnActivated();

            log.LogDebug($"Activate InstalledAppItemViewModel:{(localApp != null ? localApp.InternalName : "")}");

            installerHub.AppInstalled += this.InstallerHub_AppInstalled;
            installerHub.InstalledAppAdded += this.InstallerHub_InstalledAppAdded;
            installerHub.AppInstallProgressChanged += this.InstallerHub_AppInstallProgressChanged;
            installerHub.InstalledAppUpdated += this.InstallerHub_InstalledAppUpdated;
            installerHub.InstalledAppRemoved += this.InstallerHub_InstalledAppRemoved;
            installerHub.InstallingAppAdded += this.InstallerHub_InstallingAppAdded;
            installerHub.InstallingAppRemoved += this.InstallerHub_InstallingAppRemoved;
            this.OnPropertyChanged((string?)null);
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();

            log.LogDebug($"OnDeactivated InstalledAppItemViewModel:{(localApp != null ? localApp.InternalName : "")}");

            installerHub.AppInstalled -= this.InstallerHub_AppInstalled;
            installerHub.InstalledAppAdded -= this.InstallerHub_InstalledAppAdded;
            installerHub.AppInstallProgressChanged -= this.InstallerHub_AppInstallProgressChanged;
            installerHub.InstalledAppUpdated -= this.InstallerHub_InstalledAppUpdated;
            installerHub.InstalledAppRemoved -= this.InstallerHub_InstalledAppRemoved;
            installerHub.InstallingAppAdded -= this.InstallerHub_InstallingAppAdded;
            installerHub.InstallingAppRemoved -= this.InstallerHub_InstallingAppRemoved;
        }

        /// <summary>
        /// Like every hub handler here, it drops events for other apps or when no local app is set,
        /// comparing names case-insensitively. Unlike the others, it copies the primary module
        /// version immediately on the raising thread, before the dispatched status update runs.
        /// </summary>
        private void InstallerHub_InstalledAppUpdated(object? sender, InstalledAppUpdatedArgs e)
        {
            if (e.App == null || LocalApp == null || LocalApp.InternalName.ToLower() != e.App.InternalName.ToLower())
            {
                return;
            }

            LocalApp.PrimaryModule.ModuleVersion = e.App.PrimaryModule.ModuleVersion;

            UpdateAppStatus(e.App.InternalName, e.App.InstallStatus, e.App.InstallerErrorCode);
        }

        private void InstallerHub_InstalledAppAdded(object? sender, InstalledAppAddedArgs e)
        {
            if (e.App == null || LocalApp == null || LocalApp.InternalName.ToLower() != e.App.InternalName.ToLower())
            {
                return;
            }

            UpdateAppStatus(e.App.InternalName, e.App.InstallStatus, e.App.InstallerErrorCode);
        }

        /// <summary>
        /// The record write happens right away on the raising thread, while the status change is
        /// only queued. By the time the queued refresh runs, the entry is already true, so the
        /// launch button can appear in that same refresh. It updates an existing entry or adds a
        /// new one.
        /// </summary>
        private void InstallerHub_AppInstalled(object? sender, AppInstalledArgs e)
        {
            if (e.App == null || LocalApp == null || LocalApp.InternalName.ToLower() != e.App.InternalName.ToLower())
            {
                return;
            }

            UpdateAppStatus(e.App.InternalName, e.App.InstallStatus, e.App.InstallerErrorCode);

            if (updateRepairRecordService.UpdateRepairRecord.ContainsKey(e.App.InternalName.ToLower()))
            {
                updateRepairRecordService.UpdateRepairRecord[e.App.InternalName.ToLower()] = true;
            }
            else
            {
                updateRepairRecordService.UpdateRepairRecord.Add(e.App.InternalName.ToLower(), true);
            }
        }

        private void InstallerHub_InstalledAppRemoved(object? sender, InstalledAppRemovedArgs e)
        {
            if (e.App == null || LocalApp == null || LocalApp.InternalName.ToLower() != e.App.InternalName.ToLower())
            {
                return;
            }

            UpdateAppStatus(e.App.InternalName, e.App.InstallStatus, e.App.InstallerErrorCode);
        }

        /// <summary>
        /// Logs the incoming status before passing it on, which helps trace when an app enters the
        /// installing list.
        /// </summary>
        private void InstallerHub_InstallingAppAdded(object? sender, InstallingAppAddedArgs e)
        {
            if (e.App == null || LocalApp == null || LocalApp.InternalName.ToLower() != e.App.InternalName.ToLower())
            {
                return;
            }

            log.LogDebug("InstallerHub_InstallingAppAdded-" + e.App.InternalName + "-" + e.App.InstallStatus.ToString());

            UpdateAppStatus(e.App.InternalName, e.App.InstallStatus, e.App.InstallerErrorCode);
        }

        private void InstallerHub_InstallingAppRemoved(object? sender, InstallingAppRemovedArgs e)
        {
            if (e.App == null || LocalApp == null || LocalApp.InternalName.ToLower() != e.App.InternalName.ToLower())
            {
                return;
            }

            UpdateAppStatus(e.App.InternalName, e.App.InstallStatus, e.App.InstallerErrorCode);
        }

        private void InstallerHub_AppInstallStatusChanged(object? sender, AppInstallStatusChangedArgs e)
        {
        }

        /// <summary>
        /// Public entry point for status-change events; OnActivated does not subscribe to it, so
        /// callers pass the events in. It updates the status first. Then, for a download or install
        /// failure with an unknown error code, it offers a retry popup. A confirmed retry runs
        /// Update when e.IsUpdate is set, otherwise Repair when e.IsRepair is set, and does nothing
        /// if neither is set.
        /// </summary>
        public void UpdateInstallStatus(AppInstallStatusChangedArgs e)
        {
            var app = e.App;

            if (app == null || LocalApp == null || LocalApp.InternalName.ToLower() != app.InternalName.ToLower())
            {
                return;
            }

            log.LogDebug("InstallerHub_AppInstallStatusChanged-1" + app.InternalName + "-" + app.InstallStatus.ToString());

            UpdateAppStatus(app.InternalName, app.InstallStatus, app.InstallerErrorCode);

            if (app.InstallStatus.IsDownloadFailed() || app.InstallStatus.IsInstallFailed())
            {
                if (app.InstallerErrorCode.IsUnknown())
                {
                    // InvokeAsync with an async lambda returns once the lambda first awaits, so
                    // this method does not wait for the user's answer. Exceptions from the popup
                    // or the retry are only logged as warnings.
                    global::System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            if (await popupService.ShowYellowUnknownErrorAsync((int)app.InstallerErrorCode))
                            {
                                if (e.IsUpdate)
                                {
                                    log?.LogInformation("User click retry to update.");
                                    await Update(app.InternalName);
                                }
                                else if (e.IsRepair)
                                {
                                    log?.LogInformation("User click retry to repair.");
                                    await Repair(app.InternalName);
                                }
                            }
                            else
                            {
                                log?.LogInformation("User click cancel for unknown error.");
                            }
                        }
                        catch (Exception ex)
                        {
                            log?.LogWarning(ex, "Show unknown error popup dialog failed.");
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Drops events for other apps and events with no progress object, then applies the change
        /// on the UI thread. A non-zero uninstall percentage is treated as uninstall progress;
        /// otherwise the total install percentage is used. For example, uninstall 0 and total 42
        /// give InstallProgressValue 42.
        /// </summary>
        private void InstallerHub_AppInstallProgressChanged(object? sender, AppInstallProgressChangedArgs e)
        {
            if (e.App == null || LocalApp == null || LocalApp.InternalName.ToLower() != e.App.InternalName.ToLower())
            {
                return;
            }

            if (e.App.InstallProgress == null)
            {
                return;
            }

            uiDispatcher.BeginInvoke(new Action(() =>
            {
                if (e.App.InstallProgress.UninstallProgressPercentage != 0)
                {
                    this.UninstallProgressValue = e.App.InstallProgress.UninstallProgressPercentage;
                }
                else
                {
                    this.InstallProgressValue = e.App.InstallProgress.TotalInstallProgressPercentage;
                }
            }));
        }

        /// <summary>
        /// All hub status changes pass through here. The name is checked again inside the
        /// dispatched action, because LocalApp may have been replaced between posting and running.
        /// The uninstall-success record write is not guarded by that check; it relies on the
        /// callers' filtering.
        /// </summary>
        private void UpdateAppStatus(string appInternalName, InstallStatus installStatus, InstallerErrorCodes installerErrorCode)
        {
            uiDispatcher.BeginInvoke(new Action(() =>
            {
                if (LocalApp != null && LocalApp.InternalName.ToLower() == appInternalName.ToLower())
                {
                    LocalApp.InstallStatus = installStatus;
                    LocalApp.InstallerErrorCode = installerErrorCode;
                }

                if (installStatus == InstallStatus.UninstallSuccessful)
                {
                    if (updateRepairRecordService.UpdateRepairRecord.ContainsKey(appInternalName.ToLower()))
                    {
                        updateRepairRecordService.UpdateRepairRecord[appInternalName.ToLower()] = false;
                    }
                    else
                    {
                        updateRepairRecordService.UpdateRepairRecord.Add(appInternalName.ToLower(), false);
                    }
                }

                // A null property name tells bindings that every property changed. This is what
                // refreshes all the derived visibility flags and, through the override below, all
                // command states.
                this.OnPropertyChanged((string?)null);
            }));
        }

        /// <summary>
        /// This override runs for every change, including the SetProperty calls in the record and
        /// progress setters. Each progress tick therefore also makes all six commands re-check
        /// whether they can run.
        /// </summary>
        protected override void OnPropertyChanged(global::System.ComponentModel.PropertyChangedEventArgs? e)
        {
            base.OnPropertyChanged(e);

            RepairCommand.NotifyCanExecuteChanged();
            UpdateCommand.NotifyCanExecuteChanged();
            UninstallCommand.NotifyCanExecuteChanged();
            LaunchCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            LearnMoreCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// For callers that change state this class cannot observe, such as fields inside the
        /// records or free disk space, and need every binding and command refreshed.
        /// </summary>
        public void TriggerAppPropertiesChange()
        {
            OnPropertyChanged((string?)null);
        }

        #region Internal procedure

        /// <summary>
        /// Hub errors are logged and not rethrown, so the command and the retry popup always see a
        /// task that completes normally.
        /// </summary>
        private async Task Update(string appInternalName)
        {
            log.LogDebug($"Update {appInternalName}");
            
            try
            {

                await installerHub.UpdateAsync(appInternalName);
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
            }


            return;
        }


        /// <summary>
        /// Passes the offline-mode flag from the startup options to the hub. Errors are handled the
        /// same way as in Update.
        /// </summary>
        private async Task Repair(string appInternalName)
        {
            log.LogDebug($"Repair {appInternalName}");
            
            try
            {
                await this.installerHub.RepairAsync(appInternalName, this.startupOptions.IsOfflineMode);
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
            }

            return;
        }

        /// <summary>
        /// With no server record, it uninstalls at once without asking. Otherwise it shows the
        /// feedback popup for this app and uninstalls only if the user confirms. The hub's
        /// Uninstall call is not awaited in either case.
        /// </summary>
        private async Task Uninstall(string appInternalName)
        {
            log.LogDebug($"Uninstall {appInternalName}");

            if (serverApp == null)
            {
                installerHub.Uninstall(appInternalName, false);
                return;
            }

            // Popup
            var isConfirmUninstall = await popupService.ShowUninstallFeedbackAsync(new List<IxtelinServerApp>()
            {
                serverApp
            });

            if (isConfirmUninstall)
            {
                installerHub.Uninstall(appInternalName, false);
            }

            return;
        }

        /// <summary>
        /// Runs the hub launch on the thread pool and returns a completed task right away, so the
        /// command never stays in its executing state while the launch runs.
        /// </summary>
        private Task Launch(string appInternalName)
        {
            log.LogDebug($"Launch {appInternalName}");
            Task.Run(() => 
            {
                installerHub.Launch(appInternalName); 
                return; 
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancellation is also handed to the thread pool. The cached uninstall-reason entry for
        /// the lowercased name is cleared right away, without waiting for the cancel to finish.
        /// </summary>
        private Task Cancel(string appInternalName)
        {
            log.LogDebug($"Cancel {appInternalName}");
            Task.Run(() => 
            { 
                installerHub.Cancel(appInternalName);
                return; 
            });

            BigDataHelper.ResetUninstallReasonCache(appInternalName.ToLower());

            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing without a server record. Otherwise it opens the metadata's learn-more link
        /// as a non-elevated process for the logged-in user.
        /// </summary>
        private Task LearnMore(string appInternalName)
        {
            log.LogDebug($"LearnMore {appInternalName}");
            if (serverApp == null)
            {
                return Task.CompletedTask;
            }

            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(this.serverApp?.Metadata?.AppLearnMoreLink, string.Empty);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Needs a matching app, both records, a newer server version, and enough disk space for
        /// the server's total size. Install status is not checked here.
        /// </summary>
        private bool CanUpdate(string appInternalName)
        {
            if (LocalApp == null || !CheckIsCurrentApp(appInternalName) || ServerApp == null)
            {
                return false;
            }

            long requiredSpace = ServerApp.AppTotalSize;

            return LocalApp != null && LocalApp.Version < ServerApp.GetVersion() && EnvironmentVar.IsDiskSpaceEnough(requiredSpace);
        }

        /// <summary>
        /// The checks run in order: matching app and disk space for the local size, then a server
        /// record must exist. Without cached install files, a server version older than the local
        /// one refuses repair; for example, local 2.0 and server 1.9 with no cache gives false. In
        /// offline mode the cache is required. Finally, the status must be installed or an
        /// IsFailedStatus state.
        /// </summary>
        private bool CanRepair(string appInternalName)
        {
            if (LocalApp == null || !CheckIsCurrentApp(appInternalName) || !EnvironmentVar.IsDiskSpaceEnough(LocalApp.AppTotalSize))
            {
                return false;
            }

            if (!CheckIsCurrentApp(appInternalName))
            {
                return false;
            }

            if (!EnvironmentVar.IsDiskSpaceEnough(LocalApp.AppTotalSize))
            {
                return false;
            }

            if (ServerApp == null)
            {
                return false;
            }

            // Needs the DownloadCachePath application property to be set.
            var installFileCacheExist = this.LocalApp.HasInstallFileCache(global::System.Windows.Application.Current.Properties["DownloadCachePath"].ToString());
            if (!installFileCacheExist && new Version(ServerApp.AppVersion) < LocalApp.Version)
            {
                return false;
            }

            if (this.startupOptions.IsOfflineMode && !installFileCacheExist)
            {
                return false;
            }

            if (LocalApp.InstallStatus != InstallStatus.InstallSuccessful && !IsFailedStatus)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// CheckIsCurrentApp returns false whenever LocalApp is null, so LocalApp is non-null by
        /// the status check.
        /// </summary>
        private bool CanUninstall(string appInternalName)
        {
            if (!CheckIsCurrentApp(appInternalName))
            {
                return false;
            }

            return LocalApp.InstallStatus == InstallStatus.InstallSuccessful || IsFailedStatus;
        }

        private bool CanLaunch(string appInternalName)
        {
            if (!CheckIsCurrentApp(appInternalName))
            {
                return false;
            }

            if (LocalApp.InstallStatus != InstallStatus.InstallSuccessful)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Cancel can run only in the queued, pending, preparing, detecting and downloading states.
        /// Installing, Uninstalling and Resuming are not included.
        /// </summary>
        private bool CanCancel(string appInternalName)
        {
            if (!CheckIsCurrentApp(appInternalName))
            {
                return false;
            }

            return LocalApp.InstallStatus == InstallStatus.Queued || LocalApp.InstallStatus == InstallStatus.Preparing || LocalApp.InstallStatus == InstallStatus.Pending || LocalApp.InstallStatus == InstallStatus.VersionDetecting || LocalApp.InstallStatus == InstallStatus.InstallPreparing || LocalApp.InstallStatus == InstallStatus.Downloading;
        }

        /// <summary>
        /// Check if the command is toggled by current app
        /// </summary>
        /// <param name="appInternalName"></param>
        /// <returns></returns>
        private bool CheckIsCurrentApp(string appInternalName)
        {
            // A null parameter, such as a command invoked without a CommandParameter, returns
            // false. That disables all five app commands for that call.
            if (LocalApp == null || appInternalName == null || LocalApp.InternalName.ToLower() != appInternalName.ToLower())
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
