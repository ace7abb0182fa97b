/*
 * Backs the install page for one selected server app: it computes what the page binds to (media,
 * selling points, flags, button visibility, status and error text) and runs the commands behind
 * its buttons. Setting ServerApp looks up that app's installed and in-progress records in the
 * installer hub, and hub events received between OnActivated and OnDeactivated keep those two
 * records current. Nearly every bound property is computed on read from the server app and those
 * two records. Changes therefore reach the view only through OnAllPropertyChanged, which re-raises
 * all properties and command states on the UI dispatcher. Install and Update check disk space, may
 * show a warning popup, may offer a cross-promoted app, and then hand the work to the hub. Most
 * user actions also send a telemetry event through SendBigData.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;
using Ixtelin.Installer.Core.Common;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Install;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Error;
using Ixtelin.Installer.UI.Language.Service;
using Ixtelin.Installer.UI.Resources.Images;
using Ixtelin.Installer.UI.View.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;

namespace Ixtelin.Installer.UI.ViewModel
{
    public class InstallPageSelectedAppViewModel : ObservableRecipient
    {
        /// <summary>
        /// Source of the installed and in-progress app lists, of the change events this view model
        /// listens to, and the target of every install, update, pause, resume, cancel and launch
        /// request.
        /// </summary>
        private readonly IInstallerHub _installerHub;

        private readonly ILogger _logger;

        /// <summary>
        /// Installed record of the selected app, or null when it is not installed. The ServerApp
        /// setter sets it and the installed-app event handlers replace it. Version comparisons, the
        /// installed flag and the launch and update buttons all read it.
        /// </summary>
        private IxtelinLocalApp? _installedApp = null;

        /// <summary>
        /// In-progress record of the selected app, or null when nothing is downloading or
        /// installing. Its InstallStatus drives the state text, the cancel, resume and retry
        /// buttons, and the error title and message.
        /// </summary>
        private IxtelinLocalApp? _installingApp = null;

        private IPopupService popupService;

        private KinesisBigDataClient kinesisBigDataClient;

        /// <summary>
        /// Declared nullable, but later code dereferences it with the null-forgiving operator, so
        /// it is expected to be non-null. Its AppInternalName is the app the installer was started
        /// for, and comparing against it chooses between the None and FirstSelected promote methods
        /// in telemetry.
        /// </summary>
        private StartupOption? startupOptions;

        /// <summary>
        /// Promotion picked by the latest ShowCrossPromotion run. It is reset to null at the start
        /// of each run and stays null when no promoted app fits on disk.
        /// </summary>
        private IxtelinServerAppPromotionMaterial? promoteAppMaterial;

        private IxtelinServerApp? _serverApp = null;

        /// <summary>
        /// Static, so every instance of this view model shares one value, and an opt-out made for
        /// one selected app still applies after another app is selected.
        /// </summary>
        private static bool _isIncludeChroma = true;

        private string? chromaAppPublicName = null;

        private bool isShowBgAsMp4 = false;

        private bool isShowBgAsImage = false;

        /// <summary>
        /// Backing field for IsCancelPopupOpen. Closing the popup has a side effect; see that
        /// setter.
        /// </summary>
        private bool _isCancelPopupOpen = false;

        public InstallPageSelectedAppViewModel(
            IInstallerHub installerHub,
            ILogger logger,
            IPopupService popupService,
            KinesisBigDataClient kinesisBigDataClient,
            StartupOption startupOptions)
        {
            _installerHub = installerHub;

            _logger = logger;

            this.popupService = popupService;

            this.kinesisBigDataClient = kinesisBigDataClient;

            this.startupOptions = startupOptions;

            // Install, Update, TryCancel and Cancel are built with CanExecute predicates, which
            // are re-queried only when OnAllPropertyChanged calls NotifyCanExecuteChanged. Resume,
            // Launch and the social commands have no predicate and are always enabled.
            LearnMoreCommand = new AsyncRelayCommand<string>(LearnMore);
            InstallCommand = new RelayCommand(Install, CanInstall);
            UpdateCommand = new RelayCommand(Update, CanUpdate);
            TryCancelCommand = new RelayCommand(TryCancel, CanCancelCommand);
            CancelCommand = new RelayCommand(Cancel, CanCancelCommand);
            ResumeCommand = new RelayCommand(Resume);
            LaunchCommand = new RelayCommand(Launch);

            // Each social command opens one configured link and sends a social-media telemetry
            // event naming that platform.
            StartFacebookCommand = new RelayCommand(StartFacebook);
            StartInstagramCommand = new RelayCommand(StartInstagram);
            StartThreadsCommand = new RelayCommand(StartThreads);
            StartYoutubeCommand = new RelayCommand(StartYoutube);
            StartTiktokCommand = new RelayCommand(StartTiktok);
            StartTwitchCommand = new RelayCommand(StartTwitch);
            StartDiscordCommand = new RelayCommand(StartDiscord);
            StartInsiderCommand = new RelayCommand(StartInsider);
            StartXCommand = new RelayCommand(StartX);
        }

        public IxtelinServerApp? ServerApp
        {
            get => _serverApp;
            set
            {
                // Assigning the instance that is already selected does nothing, so no lookup and
                // no refresh happen.
                if (_serverApp != value)
                {
                    _serverApp = value;
                    if (_serverApp != null)
                    {
                        // List.Find returns null when no record matches, so an app that is neither
                        // installed nor in progress leaves both fields null. The match is exact
                        // and case-sensitive, the same as in the hub event handlers below.
                        _installedApp = _installerHub.GetInstalledApps().Find(x => x.InternalName == _serverApp.AppInternalName);
                        _installingApp = _installerHub.GetInstallingApps().Find(x => x.InternalName == _serverApp.AppInternalName);
                    }
                    else
                    {
                        _installedApp = null;
                        _installingApp = null;
                    }

                    // Every bound property is derived from these three fields, so one full refresh
                    // takes the place of separate notifications for each property.
                    OnAllPropertyChanged();
                }
            }
        }

        public Uri AppIcon
        {
            get
            {
                Uri uri;
                // Falls back to ImageUris.Empty when there is no server app, the icon URL is
                // empty, or the URL does not parse as a relative or absolute URI.
                if (_serverApp != null && !string.IsNullOrEmpty(_serverApp.Metadata.AppIconUrl) && Uri.TryCreate(_serverApp.Metadata.AppIconUrl, UriKind.RelativeOrAbsolute, out uri))
                {
                    return uri;
                }

                return ImageUris.Empty;
            }
        }

        public List<Uri>? MarketingMediaList
        {
            get
            {
                if (_serverApp != null && _serverApp.Metadata != null && _serverApp.Metadata.AppMedia != null)
                {
                    // Paths that fail to parse are skipped, so the list can be shorter than
                    // AppMedia. When there is no media list at all, null is returned rather than
                    // an empty list.
                    List<Uri> uris = new List<Uri>();
                    foreach (var media in _serverApp.Metadata.AppMedia)
                    {
                        Uri uri;
                        if(Uri.TryCreate(media.AppMediaLocalPath, UriKind.RelativeOrAbsolute, out uri))
                        {
                            uris.Add(uri);
                        }
                    }

                    return uris;
                }

                return null;
            }
        }

        public List<InstallPageSellPoint>? SellPoints
        {
            get
            {
                if (_serverApp != null && _serverApp.Metadata != null && _serverApp.Metadata.AppUSP != null)
                {
                    var sellpoints = new List<InstallPageSellPoint>();
                    foreach (var point in _serverApp.Metadata.AppUSP)
                    {
                        Uri uri;
                        // A non-empty cached icon path takes priority over the remote link. If the
                        // chosen string does not parse, TryCreate leaves uri null.
                        if (string.IsNullOrEmpty(point.USPIconLinkCache))
                        {
                            Uri.TryCreate(point.USPIconLink, UriKind.RelativeOrAbsolute, out uri);
                        }
                        else
                        {
                            Uri.TryCreate(point.USPIconLinkCache, UriKind.RelativeOrAbsolute, out uri);
                        }

                        // A point is kept when it has a tagline or a parsed icon. For example, a
                        // point with only an icon is still shown, with a null Tagline.
                        if (!string.IsNullOrEmpty(point.USPTagline) || uri != null)
                        {
                            sellpoints.Add(new InstallPageSellPoint
                            {
                                ImageSource = uri,
                                Tagline = point.USPTagline,
                            });
                        }
                    }

                    return sellpoints;
                }
                else
                {
                    // With no server app, metadata or USP list, three empty entries are returned
                    // instead of null.
                    return new List<InstallPageSellPoint>()
                    {
                        new InstallPageSellPoint(),
                        new InstallPageSellPoint(),
                        new InstallPageSellPoint(),
                    };
                }
            }
        }

        public string? AppSupportedLangs
        {
            get
            {
                if (_serverApp != null && _serverApp.Metadata != null)
                {
                    List<string> languages = new List<string>();
                    // For example, a list of "en" and "de" joins to "en, de". When the language
                    // list itself is null, the method falls through and returns null, not an empty
                    // string.
                    if(_serverApp.Metadata.AppSupportLangs != null)
                    {
                        foreach (var language in _serverApp.Metadata.AppSupportLangs)
                        {
                            languages.Add(language);
                        }

                        return string.Join(", ", languages);
                    }
                }

                return null;
            }
        }

        public string? InstalledVersion => _installedApp?.Version?.ToString();

        // If IxtelinServerApp.AppRating == 0d, the field is unavailable
        public bool IsShowRating => _serverApp?.AppRating != 0d;

        // only shown if not isInstalled and not isInstalledAndUpdateAvailable
        public bool IsShowNewFlag => !IsInstalled && !IsShowUpdateAvailable && (_serverApp?.Metadata?.AppTag?.TagCode == IxtelinAppLocalTag.New);

        // only shown if not isInstalled and not isInstalledAndUpdateAvailable
        public bool IsShowBetaFlag => !IsInstalled && !IsShowUpdateAvailable && (_serverApp?.Metadata?.AppTag?.TagCode == IxtelinAppLocalTag.Beta);

        // only shown if isInstalled and not isInstalledAndUpdateAvailable
        public bool IsShowInstalledFlag => IsInstalled && !IsShowUpdateAvailable;

        /// <summary>
        /// Only the presence of an installed record counts here; whether that version is current is
        /// handled separately by the update properties.
        /// </summary>
        public bool IsInstalled => _installedApp != null;

        /// <summary>
        /// True when the installed copy is older than the server version. This is the state in
        /// which the New, Beta and Installed flags are all hidden.
        /// </summary>
        public bool IsInstalledAndUpdateAvailable => IsInstalled && IsShowUpdateAvailable;

        /// <summary>
        /// Compares server and installed versions. For example, server 3.1.0 against installed
        /// 3.0.5 returns true, and equal versions return false. Unlike IsShowUpdateButton, this
        /// stays true while an update is in progress.
        /// </summary>
        public bool IsShowUpdateAvailable
        {
            get
            {
                if (_installedApp != null)
                {
                    var serverVersion = _serverApp?.GetVersion();
                    Version localVersion = _installedApp.Version;
                    return serverVersion > localVersion;
                }

                return false;
            }
        }

        /// <summary>
        /// The install button shows only when the app is neither installed nor in progress; a retry
        /// after a failure goes through the in-progress record and TryCancel instead.
        /// </summary>
        public bool IsShowInstallButton => _installedApp == null && _installingApp == null;

        /// <summary>
        /// Once an install or update starts, the version line is hidden until the in-progress
        /// record is removed.
        /// </summary>
        public bool IsShowUpdateVersion => IsInstalled && _installingApp == null;

        /// <summary>
        /// Same version test as IsShowUpdateAvailable, but it also requires that no install is
        /// running. This keeps the update button hidden while an update is in progress.
        /// </summary>
        public bool IsShowUpdateButton
        {
            get
            {
                if (_installedApp != null && _installingApp == null)
                {
                    var serverVersion = _serverApp?.GetVersion();
                    Version localVersion = _installedApp.Version;
                    return serverVersion > localVersion;
                }

                return false;
            }
        }

        /// <summary>
        /// The button stays visible during the installing phase, but CanCancelCommand returns false
        /// then, so it is shown disabled.
        /// </summary>
        public bool IsShowCancelButton => _installingApp != null && (_installingApp.InstallStatus.IsDownloading()
            || _installingApp.InstallStatus.IsInstalling()
            || _installingApp.InstallStatus.IsWaitForDownload()
            || _installingApp.InstallStatus.IsWaitForInstall());

        /// <summary>
        /// Paused is the state TryCancel creates before opening the cancel confirmation popup.
        /// </summary>
        public bool IsShowResumeButton => _installingApp != null && _installingApp.InstallStatus.IsPaused();

        /// <summary>
        /// The retry button and TryCancel's retry branch cover the same two failure states.
        /// </summary>
        public bool IsShowRetryButton => _installingApp != null && (_installingApp.InstallStatus.IsDownloadFailed()
            || _installingApp.InstallStatus.IsInstallFailed());

        /// <summary>
        /// Launch is offered only for an installed copy that is not being changed and is not older
        /// than the server. For example, server 2.0 with 2.0 installed shows Launch, while server
        /// 2.1 shows the update button instead.
        /// </summary>
        public bool IsShowLaunchButton => _installedApp != null && _installingApp == null && _serverApp?.GetVersion() <= _installedApp.Version;

        /// <summary>
        /// 0 when nothing is in progress or progress is not yet reported. Progress events refresh
        /// only this property; see InstallerHub_AppInstallProgressChanged.
        /// </summary>
        public double ProgressPercentage => _installingApp?.InstallProgress?.TotalInstallProgressPercentage ?? 0d;

        public string StateMessage
        {
            get
            {
                if (_installingApp != null)
                {
                    var installStatus = _installingApp.InstallStatus;
                    string? key = null;
                    // The status is tested in this fixed order and the first match wins. The wait
                    // and active install states use the update wording when IsInUpdateRange is
                    // true, for example "Install_Updating" instead of "Install_Installing".
                    if (installStatus.IsWaitForDownload())
                    {
                        key = $"Install_WaitForDownload";
                    }
                    else if (installStatus.IsDownloading())
                    {
                        key = $"Install_Downloading";
                    }
                    else if (installStatus.IsWaitForInstall())
                    {
                        key = (installStatus.IsInUpdateRange()) ? "Install_WaitForUpdate" : "Install_WaitForInstall";
                    }
                    else if (installStatus.IsInstalling())
                    {
                        key = (installStatus.IsInUpdateRange()) ? "Install_Updating" : "Install_Installing";
                    }
                    else if (installStatus.IsCancelling())
                    {
                        key = "Install_Cancelling";
                    }
                    else if (installStatus.IsReadyToLaunch())
                    {
                        key = "Install_Done";
                    }

                    // No key is set for paused or failed states, so those states, like a missing
                    // in-progress record, fall through to the literal "Unknown", which is not
                    // localized.
                    if (!string.IsNullOrEmpty(key))
                    {
                        return LanguageService.GetText(key);
                    }
                }

                return "Unknown";
            }
        }

        public bool IsShowStateMessage
        {
            get
            {
                if (_installingApp != null)
                {
                    var installStatus = _installingApp.InstallStatus;
                    // Only the four active states show the message. Cancelling and ready-to-launch
                    // produce text in StateMessage but keep it hidden here.
                    if (installStatus.IsWaitForDownload()
                        || installStatus.IsDownloading()
                        || installStatus.IsWaitForInstall()
                        || installStatus.IsInstalling())
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public string? ErrorTitle
        {
            get
            {
                if (_installingApp != null)
                {
                    var installStatus = _installingApp.InstallStatus;
                    // A recorded download or install failure takes priority over the disk check
                    // below. The three server error codes share one title, and every other code
                    // gets the generic title.
                    if (installStatus.IsDownloadFailed() || installStatus.IsInstallFailed())
                    {
                        var errorCode = _installingApp.InstallerErrorCode;
                        return errorCode switch
                        {
                            InstallerErrorCodes.NotEnoughDiskSpace => LanguageService.GetText("Install_InsufficientStorageSpace"),
                            InstallerErrorCodes.ServerError_ServiceUnavailable
                            or InstallerErrorCodes.ServerError_RetryLater
                            or InstallerErrorCodes.ServerError_InternalServerError => LanguageService.GetText("Toast_Notification_Server_Unavailable_Title"),
                            _ => LanguageService.GetText("Toast_Notification_Unknown_Error_Title")
                        };
                    }
                }

                // Applies even when no install has been attempted, so a selected app that does not
                // fit on disk shows the storage title right away.
                if (_serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(_serverApp.AppTotalSize))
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
                if (_installingApp != null)
                {
                    var installStatus = _installingApp.InstallStatus;
                    if (installStatus.IsDownloadFailed() || installStatus.IsInstallFailed())
                    {
                        var errorCode = _installingApp.InstallerErrorCode;
                        // Mirrors ErrorTitle case by case. Only the generic message appends the
                        // numeric code; for example, an error code with value 7 produces the
                        // generic text followed by " (Error Code: 7)".
                        return errorCode switch
                        {
                            InstallerErrorCodes.NotEnoughDiskSpace => LanguageService.GetText("Install_InsufficientStorageSpaceDescription"),
                            InstallerErrorCodes.ServerError_ServiceUnavailable
                            or InstallerErrorCodes.ServerError_RetryLater
                            or InstallerErrorCodes.ServerError_InternalServerError => LanguageService.GetText("Toast_Notification_Server_Unavailable_Message"),
                            _ => LanguageService.GetText("Toast_Notification_Unknown_Error_Message") + $" (Error Code: {(int)errorCode})"
                        };
                    }
                }

                // Same disk check as ErrorTitle, so the title and message always describe the same
                // condition.
                if (_serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(_serverApp.AppTotalSize))
                {
                    return LanguageService.GetText("Install_InsufficientStorageSpaceDescription");
                }

                return null;
            }
        }


        public string ErrorRequiredSpace
        {
            get
            {
                // The selected app's total size is formatted with ByteConverter and inserted into
                // the localized required-space text.
                var required = ServerApp.AppTotalSize;
                return LanguageService.GetText("Install_InsufficientStorageSpaceRequiredSpace", ByteConverter.Format(required));
            }
        }

        public string ErrorAvailableSpace
        {
            get
            {
                // Reads the current free space each time it is read, so the value updates on every
                // full refresh.
                var available = EnvironmentVar.GetAvailableSpace();
                return LanguageService.GetText("Install_InsufficientStorageSpaceAvailableSpace", ByteConverter.Format(available));
            }
        }

        public bool IsShowIncludeChroma
        {
            get
            {
                // Offered only when the selected app is the app named by
                // Config.IxtelinSynapses4InternalName. The names are compared after lowering case,
                // so differences in capitals do not matter.
                if (_serverApp != null && _serverApp.AppInternalName.ToLowerInvariant() == Config.IxtelinSynapses4InternalName.ToLowerInvariant())
                {
                    // Either that app or the companion app already being installed hides the
                    // option, so once the selected app is installed the checkbox no longer
                    // appears.
                    var chromaInstalled = _installerHub.GetInstalledApps().Any(x => x.InternalName.ToLower() == Config.IxtelinSynapses4InternalName.ToLower()
                                                                                || x.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower());
                    if (!chromaInstalled)
                    {
                        // A pending or running install of either app also hides the option, so the
                        // choice cannot be changed after Install has queued the work.
                        var chromaInstalling = _installerHub.GetInstallingApps().Any(x => x.InternalName.ToLower() == Config.IxtelinSynapses4InternalName.ToLower()
                                                                                    || x.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower());
                        if (!chromaInstalling)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        public bool IsShowWarningIcon
        {
            get
            {
                if (_installingApp != null)
                {
                    var installStatus = _installingApp.InstallStatus;
                    // The icon appears for any recorded failure, not only a lack of disk space,
                    // and it also appears whenever the selected app does not fit on disk.
                    if (installStatus.IsDownloadFailed() || installStatus.IsInstallFailed())
                    {
                        return true;
                    }
                }

                if (_serverApp != null)
                {
                    if (!EnvironmentVar.IsDiskSpaceEnough(_serverApp.AppTotalSize))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool IsShowNoSpaceWarnning
        {
            get
            {
                if (_installingApp != null)
                {
                    var installStatus = _installingApp.InstallStatus;
                    if (installStatus.IsDownloadFailed() || installStatus.IsInstallFailed())
                    {
                        var errorCode = _installingApp.InstallerErrorCode;
                        // For a failed install, only the NotEnoughDiskSpace code shows this
                        // warning.
                        if (errorCode == InstallerErrorCodes.NotEnoughDiskSpace)
                        {
                            return true;
                        }

                        // Returns before the disk check, so another failure code hides the warning
                        // even if space is also short now.
                        return false;
                    }
                }

                if (_serverApp != null)
                {
                    if (!EnvironmentVar.IsDiskSpaceEnough(_serverApp.AppTotalSize))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool IsIncludeChroma
        {
            get
            {
                // Reads the shared static field, so every instance sees the same value.
                return _isIncludeChroma;
            }
            set
            {
                // SetProperty raises PropertyChanged only when the value actually changes.
                SetProperty(ref _isIncludeChroma, value, nameof(IsIncludeChroma));
            }
        }

        public string? ChromaAppPublicName
        {
            get
            {
                return chromaAppPublicName;
            }
            set
            {
                // Set in OnActivated from the hub, with a localized fallback when the hub returns
                // nothing.
                SetProperty(ref chromaAppPublicName, value, nameof(ChromaAppPublicName));
            }
        }

        public bool IsShowBgAsMp4
        {
            get
            {
                return isShowBgAsMp4;
            }
            set
            {
                SetProperty(ref isShowBgAsMp4, value, nameof(IsShowBgAsMp4));
            }
        }

        public bool IsShowBgAsImage
        {
            get
            {
                return isShowBgAsImage;
            }
            set
            {
                SetProperty(ref isShowBgAsImage, value, nameof(IsShowBgAsImage));
            }
        }

        public bool IsCancelPopupOpen
        {
            get
            {
                return _isCancelPopupOpen;
            }
            set
            {
                // SetProperty returns false when the value is unchanged, so assigning false to an
                // already closed popup does not trigger the resume below.
                if (!SetProperty(ref _isCancelPopupOpen, value, nameof(IsCancelPopupOpen))) return;
                if (value == false)
                {
                    // Closing the popup by any route, including Resume and Cancel, runs this on
                    // the thread pool. The setter returns without waiting, and the discarded
                    // task's outcome is not observed.
                    var _ = Task.Run(() =>
                    {
                        // The field is copied once because the hub event handlers can replace or
                        // clear it while this task runs; the null check and later use then refer
                        // to the same record.
                        var _installingApp = this._installingApp;
                        if (_installingApp != null)
                        {
                            string appInternalName = _installingApp.InternalName;
                            // Only a paused install, the state TryCancel creates before opening
                            // the popup, is resumed. A failure is logged and not rethrown, because
                            // nothing awaits this task.
                            if (_installingApp.InstallStatus.IsPaused())
                            {
                                try
                                {
                                    _installerHub.Resume(appInternalName);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, $"Resume {appInternalName} failed.");
                                }
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Same rule as CanCancelCommand: cancelling is allowed in every in-progress state except
        /// installing.
        /// </summary>
        public bool CanCancel => _installingApp != null && !_installingApp.InstallStatus.IsInstalling();

        public double USPTextFontSize
        {
            get
            {
                if (startupOptions != null && !string.IsNullOrEmpty(startupOptions.Culture))
                {
                    // A culture string containing "ru-ru" or "pt-br", compared case-insensitively,
                    // gets the smaller size. For example, "pt-BR" gives 10, while "pt-PT" or "ru"
                    // alone give 12.
                    if ((startupOptions.Culture.ToLowerInvariant().Contains("ru-ru")) || (startupOptions.Culture.ToLowerInvariant().Contains("pt-br")))
                    {
                        return 10;
                    }
                }

                return 12;
            }
        }

        public RelayCommand InstallCommand { get; }

        /// <summary>
        /// Because this method is async void, the command returns at the first await, and
        /// exceptions cannot reach the caller; the catch blocks at the end log them.
        /// </summary>
        public async void Install()
        {
            try
            {
                if (_serverApp == null)
                {
                    return;
                }

                _logger?.LogInformation($"Install disk space required:{ByteConverter.Format(ServerApp.AppTotalSize)}, available:{ByteConverter.Format(EnvironmentVar.GetAvailableSpace())}");
                // If space is short, the install is abandoned, and the full refresh makes the
                // disk-space warning, title and message appear.
                if (!EnvironmentVar.IsDiskSpaceEnough(ServerApp.AppTotalSize))
                {
                    _logger?.LogWarning("Disk space not enough.");
                    OnAllPropertyChanged();
                    return;
                }

                // BigData Sob3
                if (_serverApp.AppInternalName.ToLower() == startupOptions!.AppInternalName.ToLower() && !startupOptions.IsUninstall)
                {
                    // The selected app matches the startup app and the installer is not in
                    // uninstall mode, so both events use the None promote method; any other
                    // selected app is reported as FirstSelected.
                    SendBigData(IxtelinEventCategory.Install, IxtelinEventAction.Install_Btn_Pressed, IxtelinEventPromoteMethod.None, _serverApp.AppInternalName);
                    SendBigData(IxtelinEventCategory.Download, IxtelinEventAction.Download_Bar_Most_Starts, IxtelinEventPromoteMethod.None, _serverApp.AppInternalName);
                }
                else
                {
                    SendBigData(IxtelinEventCategory.Download, IxtelinEventAction.Download_Bar_Most_Starts, IxtelinEventPromoteMethod.FirstSelected, _serverApp.AppInternalName);
                }

                //1. show popup if it is sy4 or chroma and sy3 is installed
                // show nothing if user does not accept i.e. cancel installation
                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinSynapses4InternalName.ToLower() || _serverApp.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower())
                {
                    // Applies when the selected app is either the main app or the companion app
                    // and the hub reports the older app installed. If the user declines the popup,
                    // the method returns before any promotion or install.
                    if (_installerHub.IsSynapse3Installed())
                    {
                        //show synapse 3 uninstall popup
                        if (!await popupService.ShowUninstallSy3WarningAsync(_serverApp.Metadata.AppPublicName))
                        {
                            return;
                        }
                    }
                }

                bool isNetworkAvailable = false;
                try
                {
                    // A failure of the network check is logged and treated as offline, which skips
                    // only the promotion step.
                    isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "GetIsNetworkAvailable failed.");
                }

                if (isNetworkAvailable)
                {
                    // Awaited, so the promotion popup is settled before the main install is
                    // queued. Its return value is ignored, and a failure skips the promotion only.
                    try
                    {
                        await ShowCrossPromotion(startupOptions.IsOfflineMode, startupOptions.IsUninstall);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "ShowCrossPromotion failed.");
                    }
                }

                // Queued after the promotion step, which may already have called InstallAsync for
                // the promoted app. The offline flag from startup is passed through.
                _installerHub.InstallAsync(_serverApp.AppInternalName, startupOptions.IsOfflineMode);

                // The companion install applies only when the shared opt-in is set and the
                // selected app is the main app. It is skipped if the companion is already
                // installed; an in-progress companion is not checked here.
                if (IsIncludeChroma && _serverApp.AppInternalName.ToLower() == Config.IxtelinSynapses4InternalName.ToLower())
                {
                    if (!_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower()))
                    {
                        SendBigData(IxtelinEventCategory.Download, IxtelinEventAction.Download_Bar_Most_Starts, IxtelinEventPromoteMethod.FirstSelected, Config.IxtelinChromaInternalName);

                        // The companion's size is read from the server app list requested with the
                        // "en-US" language argument.
                        var chromaApp = (await _installerHub.GetServerAppsAsync(startupOptions, startupOptions.IsOfflineMode, "en-US")).FirstOrDefault(p => p.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower());
                        // If the companion is found but does not fit, it is skipped while the main
                        // install continues. If it is not found, chromaApp is null and the install
                        // below still runs.
                        if (chromaApp != null && !EnvironmentVar.IsDiskSpaceEnough(chromaApp.AppTotalSize))
                        {
                            _logger?.LogInformation("chromaApp.AppTotalSize:{0}", chromaApp.AppTotalSize);
                            return;
                        }

                        _logger?.LogInformation("chromaApp.AppTotalSize:{0}", chromaApp?.AppTotalSize);

                        _installerHub.InstallAsync(Config.IxtelinChromaInternalName, false);
                    }
                }
            }
            catch (ApplicationException appex)
            {
                _logger?.LogError(appex, "Install failed.");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Install failed.");
            }
        }

        /// <summary>
        /// Needs only a selected app. Disk space and install state are checked inside Install, not
        /// here.
        /// </summary>
        public bool CanInstall()
        {
            return ServerApp != null;
        }

        public RelayCommand UpdateCommand { get; }

        /// <summary>
        /// Follows the Install flow without telemetry or cross-promotion: disk check, warning
        /// popup, then UpdateAsync on the hub. As with Install, exceptions are logged because this
        /// method is async void.
        /// </summary>
        public async void Update()
        {
            try
            {
                if (_serverApp == null)
                {
                    return;
                }

                _logger?.LogInformation($"Update disk space required:{ByteConverter.Format(ServerApp.AppTotalSize)}, available:{ByteConverter.Format(EnvironmentVar.GetAvailableSpace())}");
                // Returns without logging; the refresh shows the disk warnings.
                if (!EnvironmentVar.IsDiskSpaceEnough(ServerApp.AppTotalSize))
                {
                    OnAllPropertyChanged();
                    return;
                }

                //1. show popup if it is sy4 or chroma and sy3 is installed
                // show nothing if user does not accept i.e. cancel installation
                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinSynapses4InternalName.ToLower() || _serverApp.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower())
                {
                    if (_installerHub.IsSynapse3Installed())
                    {
                        //show synapse 3 uninstall popup
                        if (!await popupService.ShowUninstallSy3WarningAsync(_serverApp.Metadata.AppPublicName))
                        {
                            return;
                        }
                    }
                }

                // The update is not awaited, so the companion step below runs right after the
                // request is issued.
                _installerHub.UpdateAsync(_serverApp.AppInternalName);

                // Also requires IsShowIncludeChroma, so the companion is added only while the
                // option is currently offered, not just because the opt-in flag is set.
                if (IsIncludeChroma && IsShowIncludeChroma && _serverApp.AppInternalName.ToLower() == Config.IxtelinSynapses4InternalName.ToLower())
                {
                    if (!_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower()))
                    {
                        // Uses the same "en-US" server app lookup as Install to find the
                        // companion's size.
                        var chromaApp = (await _installerHub.GetServerAppsAsync(startupOptions!, startupOptions!.IsOfflineMode, "en-US")).FirstOrDefault(p => p.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower());
                        if (chromaApp != null && !EnvironmentVar.IsDiskSpaceEnough(chromaApp.AppTotalSize))
                        {
                            _logger?.LogInformation("chromaApp.AppTotalSize:{0}", chromaApp.AppTotalSize);
                            return;
                        }

                        _logger?.LogInformation("chromaApp.AppTotalSize:{0}", chromaApp?.AppTotalSize);

                        // Called without the offline argument, unlike the companion install in
                        // Install, which passes false.
                        _installerHub.InstallAsync(Config.IxtelinChromaInternalName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Install failed.");
            }
        }

        public bool CanUpdate()
        {
            return ServerApp != null;
        }

        public RelayCommand ResumeCommand { get; }

        /// <summary>
        /// Resumes by the selected app's name and then closes the popup. If the install is still
        /// paused when the popup closes, the popup setter's background task also calls Resume.
        /// </summary>
        public void Resume()
        {
            try
            {
                if (_serverApp != null)
                {
                    _installerHub.Resume(_serverApp.AppInternalName);
                    // Set after Resume succeeds; if Resume throws, the popup stays open and the
                    // exception is logged.
                    IsCancelPopupOpen = false;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Resume failed.");
            }
        }

        public RelayCommand TryCancelCommand { get; }

        /// <summary>
        /// One button with several roles, chosen by the current status. The null-forgiving access
        /// relies on CanCancelCommand keeping the command disabled without an in-progress record; a
        /// NullReferenceException would be logged by the outer catch.
        /// </summary>
        public async void TryCancel()
        {
            try
            {
                string appInternalName = _installingApp!.InternalName;
                var installStatus = _installingApp.InstallStatus;
                // A waiting or downloading install is paused first, and then the popup asks the
                // user to confirm. The popup's Cancel or Resume commands, or closing it, decide
                // what happens next.
                if (installStatus.IsWaitForDownload()
                    || installStatus.IsDownloading()
                    || installStatus.IsWaitForInstall())
                {
                    _installerHub.Pause(appInternalName);
                    IsCancelPopupOpen = true;
                }
                else if (installStatus.IsPaused())
                {
                    // do nothing
                }
                else if (installStatus.IsDownloadFailed() || installStatus.IsInstallFailed())
                {
                    // retry
                    try
                    {
                        // For a failed install, the action is a fresh InstallAsync with default
                        // arguments. It is awaited here so its failure is logged with the app
                        // name.
                        await _installerHub.InstallAsync(appInternalName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Retry {appInternalName} failed.");
                    }
                }
                else if (installStatus.IsReadyToLaunch())
                {
                    // Launch
                    try
                    {
                        // Ready-to-launch starts the app through the hub without sending the
                        // telemetry that Launch sends.
                        _installerHub.Launch(appInternalName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Launch {appInternalName} failed.");
                    }
                }
                else
                {
                    // do nothing, should NOT be here
                    _logger?.LogError(null, $"State error: state={installStatus}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "TryCancel failed.");
            }
        }

        public RelayCommand CancelCommand { get; }

        public void Cancel()
        {
            try
            {
                if (_serverApp != null)
                {
                    // BigData Sob27
                    if (_serverApp.AppInternalName.ToLower() == startupOptions!.AppInternalName.ToLower())
                    {
                        // The event uses the uninstall category and cancel-click action; the
                        // promote method is None for the startup app and FirstSelected for any
                        // other app.
                        SendBigData(IxtelinEventCategory.Uninstall, IxtelinEventAction.Uninstall_Bar_Most_Cancel_Click, IxtelinEventPromoteMethod.None, _serverApp.AppInternalName);
                    }
                    else
                    {
                        SendBigData(IxtelinEventCategory.Uninstall, IxtelinEventAction.Uninstall_Bar_Most_Cancel_Click, IxtelinEventPromoteMethod.FirstSelected, _serverApp.AppInternalName);
                    }

                    // The popup is closed only after Cancel returns. Closing it starts the
                    // background resume check, which acts only if the status is still paused.
                    _installerHub.Cancel(_serverApp.AppInternalName);
                    IsCancelPopupOpen = false;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Cancel failed.");
            }
        }

        /// <summary>
        /// Disables both TryCancel and Cancel during the installing phase; every other in-progress
        /// state allows them.
        /// </summary>
        public bool CanCancelCommand()
        {
            return _installingApp != null && !_installingApp.InstallStatus.IsInstalling();
        }

        public RelayCommand LaunchCommand { get; }

        public void Launch()
        {
            try
            {
                if (_serverApp != null)
                {
                    // The promote method comes from BigDataHelper and depends on the selected app
                    // and the startup app.
                    IxtelinEventPromoteMethod ixtelinEventPromoteMethod = BigDataHelper.GetPromoteMethod(_serverApp.AppInternalName, startupOptions!.AppInternalName);

                    // BigData Sob4
                    if (_serverApp.AppInternalName.ToLower() == startupOptions.AppInternalName.ToLower() && !startupOptions.IsUninstall)
                    {
                        // The startup app outside uninstall mode is reported as an
                        // install-category launch; every other case uses the open-category event.
                        SendBigData(IxtelinEventCategory.Install, IxtelinEventAction.Launch_App_Click, ixtelinEventPromoteMethod, _serverApp.AppInternalName);
                    }
                    else
                    {
                        SendBigData(IxtelinEventCategory.Open, IxtelinEventAction.Open_Progressbar_Open_Document_Started, ixtelinEventPromoteMethod, _serverApp.AppInternalName);
                    }

                    _installerHub.Launch(_serverApp.AppInternalName);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Launch failed.");
            }
        }

        public AsyncRelayCommand<string> LearnMoreCommand { get; }

        public RelayCommand StartFacebookCommand { get; }

        /// <summary>
        /// Starts the configured link through AppLaunchHelper. SendSocialBigdata then picks the
        /// promote method the same way the other telemetry calls do.
        /// </summary>
        public void StartFacebook()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinFacebookUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Facebook);
        }

        public RelayCommand StartInstagramCommand { get; }

        public void StartInstagram()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinInstagramUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Instagram);
        }

        public RelayCommand StartThreadsCommand { get; }

        public void StartThreads()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinThreadsUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Threads);
        }

        public RelayCommand StartYoutubeCommand { get; }

        public void StartYoutube()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinYoutubeUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Youtube);
        }

        public RelayCommand StartTiktokCommand { get; }

        public void StartTiktok()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinTiktokUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Tiktok);
        }

        public RelayCommand StartTwitchCommand { get; }

        public void StartTwitch()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinTwitchUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Twitch);
        }

        public RelayCommand StartDiscordCommand { get; }

        public void StartDiscord()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinDiscordUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Discord);
        }

        public RelayCommand StartInsiderCommand { get; }

        public void StartInsider()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinInsiderUrl);
            SendSocialBigdata(IxtelinSocialPlatform.IxtelinInsider);
        }

        public RelayCommand StartXCommand { get; }

        public void StartX()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinXUrl);
            SendSocialBigdata(IxtelinSocialPlatform.X);
        }

        /// <summary>
        /// ObservableRecipient calls this when the view model becomes active. Until then, no hub
        /// events update the two app records.
        /// </summary>
        protected override void OnActivated()
        {
            base.OnActivated();

            // An empty or null name from the hub is replaced by the localized default.
            ChromaAppPublicName = _installerHub.GetChromaAppPublicName();
            if (string.IsNullOrEmpty(ChromaAppPublicName))
            {
                ChromaAppPublicName = LanguageService.GetText("Common_IxtelinChroma");
            }

            // Each handler subscribed here is removed in OnDeactivated. Activating twice without a
            // deactivation in between would subscribe them twice and deliver each event twice.
            _installerHub.InstalledAppAdded += InstallerHub_InstalledAppAdded;
            _installerHub.InstalledAppRemoved += InstallerHub_InstalledAppRemoved;
            _installerHub.InstalledAppUpdated += InstallerHub_InstalledAppUpdated;
            _installerHub.InstallingAppAdded += InstallerHub_InstallingAppAdded;
            _installerHub.InstallingAppRemoved += InstallerHub_InstallingAppRemoved;
            _installerHub.AppInstallProgressChanged += InstallerHub_AppInstallProgressChanged;
            _installerHub.AppInstallStatusChanged += InstallerHub_AppInstallStatusChanged;

            // Refreshes because the hub lists may have changed while the view model was inactive;
            // the app records themselves are refreshed only by the ServerApp setter and the
            // events.
            OnAllPropertyChanged();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();

            // Must mirror the subscriptions in OnActivated exactly; a missing line would keep the
            // hub calling into a deactivated instance.
            _installerHub.InstalledAppAdded -= InstallerHub_InstalledAppAdded;
            _installerHub.InstalledAppRemoved -= InstallerHub_InstalledAppRemoved;
            _installerHub.InstalledAppUpdated -= InstallerHub_InstalledAppUpdated;
            _installerHub.InstallingAppAdded -= InstallerHub_InstallingAppAdded;
            _installerHub.InstallingAppRemoved -= InstallerHub_InstallingAppRemoved;
            _installerHub.AppInstallProgressChanged -= InstallerHub_AppInstallProgressChanged;
            _installerHub.AppInstallStatusChanged -= InstallerHub_AppInstallStatusChanged;
        }

        /// <summary>
        /// Every hub handler ignores events for other apps by comparing internal names exactly, and
        /// with no selected app the comparison is with null and never matches.
        /// </summary>
        private void InstallerHub_InstallingAppAdded(object? sender, InstallingAppAddedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                _installingApp = e.App;

                OnAllPropertyChanged();
            }
        }

        /// <summary>
        /// Clearing the record returns the buttons to the installed, update or install state chosen
        /// from _installedApp.
        /// </summary>
        private void InstallerHub_InstallingAppRemoved(object? sender, InstallingAppRemovedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                _installingApp = null;

                OnAllPropertyChanged();
            }
        }

        /// <summary>
        /// Holding the new installed record is what makes the Launch and Installed properties turn
        /// true.
        /// </summary>
        private void InstallerHub_InstalledAppAdded(object? sender, InstalledAppAddedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                _installedApp = e.App;

                OnAllPropertyChanged();
            }
        }

        private void InstallerHub_InstalledAppRemoved(object? sender, InstalledAppRemovedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                _installedApp = null;

                OnAllPropertyChanged();
            }
        }

        /// <summary>
        /// Replacing the record picks up the new Version, so the update and launch buttons are
        /// evaluated again.
        /// </summary>
        private void InstallerHub_InstalledAppUpdated(object? sender, InstalledAppUpdatedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                _installedApp = e.App;
                OnAllPropertyChanged();
            }
        }

        /// <summary>
        /// The record's status is read on every property access, so it is not stored again here; a
        /// full refresh is enough.
        /// </summary>
        private void InstallerHub_AppInstallStatusChanged(object? sender, AppInstallStatusChangedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                OnAllPropertyChanged();
            }
        }

        /// <summary>
        /// Progress events can arrive often, so only ProgressPercentage is raised and not every
        /// property.
        /// </summary>
        private void InstallerHub_AppInstallProgressChanged(object? sender, AppInstallProgressChangedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                // Raised through the dispatcher because the event may come from a non-UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnPropertyChanged(nameof(ProgressPercentage));
                }));
            }
        }

        public void OnAllPropertyChanged()
        {
            // BeginInvoke queues the work on the UI dispatcher without waiting. Callers on any
            // thread can use it, and bindings update after the queued work runs.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A null property name tells WPF bindings that every property changed, so each
                // computed getter is read again.
                OnPropertyChanged((string?)null);

                // Only the commands with predicates are notified; the others never change their
                // enabled state.
                UpdateCommand.NotifyCanExecuteChanged();
                ResumeCommand.NotifyCanExecuteChanged();
                InstallCommand.NotifyCanExecuteChanged();
                CancelCommand.NotifyCanExecuteChanged();
                TryCancelCommand.NotifyCanExecuteChanged();
            }));
        }

        // return true if action is handled
        private async Task<bool> ShowCrossPromotion(bool isOfflineMode = false, bool isUninstall = false)
        {
            // Returns true only when the user accepts the promotion and the promoted app's install
            // is requested. Install awaits this method but ignores the result.
            _logger.LogInformation("Try to get promoted app");

            promoteAppMaterial = null;

            // appInternalName: main application in the Ixtelin Installer,
            // the application is needed to get promoted app info
            string appInternalName = startupOptions!.AppInternalName.ToLower() ?? string.Empty;
            _logger.LogInformation("primaryAppInternalName is {0}", appInternalName);

            // The result maps an integer priority to promotion material. ElementAt(0) below takes
            // the first entry in the dictionary's enumeration order as the top pick.
            var promoteApps = await _installerHub.GetPromoteApps(appInternalName, isOfflineMode, isUninstall);
            if (promoteApps == null || promoteApps.Count == 0)
            {
                _logger.LogInformation("No proper promoted apps");
                return false;
            }

            // Only the first entry is compared with the selected app. If it matches, the matching
            // entry is removed so the app does not promote itself.
            if (_serverApp!.AppInternalName.ToLower() == promoteApps.ElementAt(0).Value.AppInternalName.ToLower())
            {
                _logger.LogInformation("{0} is self, do not promote", promoteApps.ElementAt(0).Value.AppInternalName.ToString());
                var selfAppEntry = promoteApps.ToList().FirstOrDefault(kvp => kvp.Value.AppInternalName.ToLower() == _serverApp!.AppInternalName.ToLower());
                if (selfAppEntry.Value != null)
                {
                    promoteApps.Remove(selfAppEntry.Key);
                }
            }

            // One server app list, requested with the "en-US" argument, supplies the sizes for
            // every candidate.
            var allServerApps = await _installerHub.GetServerAppsAsync(startupOptions, startupOptions!.IsOfflineMode, "en-US");
            // Keys are copied to an array because entries are removed while the loop runs.
            foreach (int priority in promoteApps.Keys.ToArray())
            {
                IxtelinServerAppPromotionMaterial promoteApp = promoteApps[priority];
                IxtelinServerApp? promoteServerApp = allServerApps.FirstOrDefault(x => string.Equals(x.AppInternalName, promoteApp.AppInternalName, StringComparison.OrdinalIgnoreCase));
                // A candidate is dropped when the selected app and the candidate together do not
                // fit. For example, 2 GB plus 1 GB needs 3 GB free. Candidates not found on the
                // server list are kept.
                if (promoteServerApp != null && !EnvironmentVar.IsDiskSpaceEnough(ServerApp!.AppTotalSize + promoteServerApp.AppTotalSize))
                {
                    promoteApps.Remove(priority);
                }
            }

            //set promo app only if there is an app that fit user's disk
            if (promoteApps.Count > 0)
            {
                // The first remaining entry becomes the promotion. This can differ from the first
                // entry before filtering.
                promoteAppMaterial = promoteApps.ElementAt(0).Value;
            }

            //don't promo if user cannot install any of the promoted apps
            if (promoteAppMaterial == null)
            {
                return false;
            }
            string promoteAppName = promoteAppMaterial!.AppInternalName;
            _logger.LogInformation("Promoted app is: {0}", promoteAppName);

            // Same category, action, method and app as the decline event sent below, so the key
            // matches exactly when a decline of this app was already cached.
            var bigDataCachekey_Impression = Tuple.Create(
                Enum.GetName(typeof(IxtelinEventCategory), IxtelinEventCategory.CrossPromotion),
                Enum.GetName(typeof(IxtelinEventAction), IxtelinEventAction.CrossPromotion_Windows_CrossPromotionPage_PreviousState_App_Active),
                Enum.GetName(typeof(IxtelinEventPromoteMethod), IxtelinEventPromoteMethod.NextSelected),
                promoteAppName.ToLower(),
                IxtelinSocialPlatform.None);

            // The key depends only on the chosen app, not on promo, so one cache hit removes every
            // entry and the check below returns false.
            foreach (var promo in promoteApps.ToList())
            {
                //check for duplicate promos by checking big data cache

                if (BigDataHelper.SentBigDataCacheDict.ContainsKey(bigDataCachekey_Impression))
                {
                    promoteApps.Remove(promo.Key);
                }
            }

            // A promotion already declined in this session is not shown again.
            if (promoteApps.Count == 0)
            {
                return false;
            }

            string promoteAppPublicName = promoteAppName;
            // The shared mapping is tried first, then the local mapping, and the internal name is
            // used when neither contains it.
            if (IxtelinAppNamesMapping.InternalToPublicMapping.ContainsKey(promoteAppName))
            {
                promoteAppPublicName = IxtelinAppNamesMapping.InternalToPublicMapping[promoteAppName];
            }
            else if (IxtelinAppNamesMapping.InternalToPublicMappingLocal.ContainsKey(promoteAppName))
            {
                promoteAppPublicName = IxtelinAppNamesMapping.InternalToPublicMappingLocal[promoteAppName];
            }

            // Cross Promotion
            CrossPromotionParameters crossPromotionParameters = new CrossPromotionParameters()
            {
                CancelButtonText = LanguageService.GetText("Popup_CrossPromotion_Cancel_Text"),
                ContinueButtonText = LanguageService.GetText("Popup_CrossPromotion_Continue_Text", TextCases.Upper, promoteAppPublicName),
                PromotionImageLink = new Uri(promoteAppMaterial!.PromotionPopupImageLocalPath),
            };

            // The view event is sent before the popup opens, so it is recorded even if the user
            // declines.
            SendBigData(IxtelinEventCategory.CrossPromotion, IxtelinEventAction.CrossPromotion_Windows_CrossPromotionPage_View, IxtelinEventPromoteMethod.NextSelected, promoteAppName);

            // The install runs only if the user accepts and the promoted app is not the startup
            // app or the selected app, is not already installed or installing, and the selected
            // app has no local copy. Any failed condition counts as a decline.
            if (await popupService.ShowCrossPromotionAsync(crossPromotionParameters) && !string.IsNullOrEmpty(promoteAppName) && _serverApp.LocalApp == null
                && startupOptions!.AppInternalName.ToLower() != promoteAppName.ToLower()
                && _serverApp.AppInternalName.ToLower() != promoteAppName.ToLower()
                && !_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == promoteAppName.ToLower())
                && !_installerHub.GetInstallingApps().Any(p => p.InternalName.ToLower() == promoteAppName.ToLower()))
            {
                // get the disk space needed.
                var promoApp = allServerApps.FirstOrDefault(p => p.AppInternalName.ToLower() == promoteAppName.ToLower());
                // This time the promoted app's size is checked alone, whereas the filter above
                // checked it together with the selected app.
                if (promoApp != null && !EnvironmentVar.IsDiskSpaceEnough(promoApp.AppTotalSize))
                {
                    _logger?.LogInformation("promoApp.AppTotalSize:{0}", promoApp.AppTotalSize);
                    return false;
                }

                _logger?.LogInformation("promoApp.AppTotalSize:{0}", promoApp?.AppTotalSize);
                SendBigData(IxtelinEventCategory.CrossPromotion, IxtelinEventAction.CrossPromotion_Windows_Download_Install_View, IxtelinEventPromoteMethod.NextSelected, promoteAppName);
                SendBigData(IxtelinEventCategory.Download, IxtelinEventAction.Download_Bar_Most_Starts, IxtelinEventPromoteMethod.NextSelected, promoteAppName);
                // Not awaited; this request is issued before Install queues the main app.
                _installerHub.InstallAsync(promoteAppName, false);
            }
            else
            {
                // This decline event is the one the impression cache key above matches, so the
                // same promotion is not offered again once it is cached.
                SendBigData(IxtelinEventCategory.CrossPromotion, IxtelinEventAction.CrossPromotion_Windows_CrossPromotionPage_PreviousState_App_Active, IxtelinEventPromoteMethod.NextSelected, promoteAppName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The argument is used only to choose the telemetry promote method. The link that opens
        /// always comes from the selected ServerApp's metadata.
        /// </summary>
        private async Task LearnMore(string appInternalName)
        {
            if (appInternalName.ToLower() == startupOptions!.AppInternalName.ToLower())
            {
                SendBigData(IxtelinEventCategory.CrossPromotion, IxtelinEventAction.ProductMarketing_PDPPage_Learn_More_Click, IxtelinEventPromoteMethod.None, appInternalName);
            }
            else
            {
                SendBigData(IxtelinEventCategory.CrossPromotion, IxtelinEventAction.ProductMarketing_PDPPage_Learn_More_Click, IxtelinEventPromoteMethod.FirstSelected, appInternalName);
            }

            // The link is opened on the thread pool so the UI thread is not blocked while the
            // process starts.
            await Task.Run(() =>
            {
                AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(ServerApp!.Metadata!.AppLearnMoreLink);
            });
        }

        /// <summary>
        /// None is used when the selected app is the startup app and FirstSelected otherwise.
        /// Unlike Install and Launch, uninstall mode is not taken into account.
        /// </summary>
        private void SendSocialBigdata(IxtelinSocialPlatform socialPlatform)
        {
            if (_serverApp!.AppInternalName.ToLower() == startupOptions!.AppInternalName.ToLower())
            {
                SendBigData(IxtelinEventCategory.CrossPromotion, IxtelinEventAction.ProductMarketing_PDPPage_SocialMedia_Click, IxtelinEventPromoteMethod.None, _serverApp.AppInternalName, socialPlatform);
            }
            else
            {
                SendBigData(IxtelinEventCategory.CrossPromotion, IxtelinEventAction.ProductMarketing_PDPPage_SocialMedia_Click, IxtelinEventPromoteMethod.FirstSelected, _serverApp.AppInternalName, socialPlatform);
            }
        }

        /// <summary>
        /// Passes this instance's logger, telemetry client and startup options to BigDataHelper. No
        /// caller in this class awaits the returned task, so sending never delays the command that
        /// started it.
        /// </summary>
        private async Task SendBigData(
            IxtelinEventCategory ixtelinEventCategory,
            IxtelinEventAction ixtelinEventAction,
            IxtelinEventPromoteMethod ixtelinEventPromoteMethod,
            string appInternalName,
            IxtelinSocialPlatform socialPlatform = IxtelinSocialPlatform.None)
        {
            await BigDataHelper.SendBigData(_logger!, kinesisBigDataClient, startupOptions, ixtelinEventCategory, ixtelinEventAction, ixtelinEventPromoteMethod, appInternalName, socialPlatform);
        }
    }
}
