/*
 * Drives the installer screens: it loads the catalogue through the manifest downloader, caches
 * each app's images under the cache folder and links each catalogue app to its installed registry
 * entry. Installs, updates, repairs and uninstalls go into one locked job list, and a single
 * background runner works through that list in order. Pause, resume and cancel act on the jobs
 * through flags and a completion source that the runner awaits. Status and progress reach the UI
 * through events, and the registry's change events are raised again as the hub's own. Lookups in
 * the stored catalogue find nothing until GetServerAppsAsync has filled it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Ixtelin.Analytics;
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Common;
using Ixtelin.Installer.Core.Downloader;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Install;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Core.Models.ServerManifest;
using Microsoft.Extensions.Logging;

namespace Ixtelin.Installer.Hub
{
    /// <summary>
    /// The installer engine behind the UI. Images are cached under the cache folder, the
    /// installed registry lives in the data folder and installers are downloaded to the download
    /// folder.
    /// </summary>
    public class InstallerHub : IInstallerHub, IDisposable
    {
        /// <summary>
        /// The legacy module AppScanner skips below version 4.
        /// </summary>
        private const string LegacyModuleName = "Ixtelin Synapse";

        private readonly ILogger _logger;
        private readonly IxtelinAnalytics _analytics;
        private readonly string _downloadFolder;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ManifestDownloader _manifestDownloader;
        private readonly IxtelinAppLogoDownloader _logoDownloader;
        private readonly IxtelinAppToastLogoDownloader _toastLogoDownloader;
        private readonly IxtelinAppUspDownloader _uspDownloader;
        private readonly IxtelinAppImageCacheDownloader _imageCacheDownloader;
        private readonly IxtelinDetectManagerDownloader _detectManagerDownloader;
        private readonly IxtelinDeviceInfoDownloader _deviceInfoDownloader;
        /// <summary>
        /// The catalogue from the last GetServerAppsAsync call. It starts empty, so FindServerApp,
        /// GetChromaAppPublicName and IsSynapse3Installed find nothing before that call. ScanAsync
        /// relinks the apps in this list but never replaces it.
        /// </summary>
        private List<IxtelinServerApp> _serverApps = new List<IxtelinServerApp>();
        /// <summary>
        /// Handle of the natively loaded detect manager. It stays zero until InitDetectManager
        /// first loads the library, and later calls reuse the same handle.
        /// </summary>
        private IntPtr _detectManager;

        /// <summary>
        /// Builds one downloader per cache subfolder (icons, usp, images, dm, device), all sharing
        /// the same client factory and logger. The stat data downloader is passed only to the
        /// manifest downloader.
        /// </summary>
        public InstallerHub(ILogger logger, IHttpClientFactory httpClientFactory, InstallerConfiguration configuration, IxtelinAnalytics analytics, string dataFolder, string cacheFolder, string downloadFolder)
        {
            _logger = logger;
            _analytics = analytics;
            _downloadFolder = downloadFolder;
            _httpClientFactory = httpClientFactory;
            var statDataDownloader = new IxtelinAppStatDataDownloader(httpClientFactory, logger);
            _manifestDownloader = new ManifestDownloader(configuration, httpClientFactory, statDataDownloader, cacheFolder, logger);
            // Set before the two logo downloaders because both are given this folder. Logos and
            // toast icons share it, and the names used in CacheImagesAsync keep their files apart:
            // the internal name for the logo, with "_toast" or "_toast_uninstall" added for the
            // toast icons.
            IconCacheFolder = Path.Combine(cacheFolder, "icons");
            _logoDownloader = new IxtelinAppLogoDownloader(httpClientFactory, logger, IconCacheFolder);
            _toastLogoDownloader = new IxtelinAppToastLogoDownloader(httpClientFactory, logger, IconCacheFolder);
            _uspDownloader = new IxtelinAppUspDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "usp"));
            _imageCacheDownloader = new IxtelinAppImageCacheDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "images"));
            _detectManagerDownloader = new IxtelinDetectManagerDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "dm"));
            _deviceInfoDownloader = new IxtelinDeviceInfoDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "device"));

            // The folder must exist before the registry is built on it.
            Directory.CreateDirectory(dataFolder);
            InstalledRegistry = new InstalledRegistry(dataFolder, logger);
            // The registry's events are raised again with the hub as sender, so UI code subscribes
            // only to the hub and never sees the registry.
            InstalledRegistry.InstalledAppAdded += (s, e) => InstalledAppAdded?.Invoke(this, e);
            InstalledRegistry.InstalledAppRemoved += (s, e) => InstalledAppRemoved?.Invoke(this, e);
            InstalledRegistry.InstalledAppUpdated += (s, e) => InstalledAppUpdated?.Invoke(this, e);
        }

        internal InstalledRegistry InstalledRegistry { get; }

        /// <summary>
        /// Where app logos ("&lt;app&gt;.png") and toast icons ("&lt;app&gt;_toast.png",
        /// "&lt;app&gt;_toast_uninstall.png") are cached.
        /// </summary>
        public string IconCacheFolder { get; }

        /// <summary>
        /// Where installers are downloaded.
        /// </summary>
        public string DownloadFolder => _downloadFolder;

        #region Events

        public event EventHandler<IxtelinDeviceEventArgs> IxtelinDeviceConnected;
        public event EventHandler<AppInstalledArgs> AppInstalled;
        public event EventHandler<AppInstallStatusChangedArgs> AppInstallStatusChanged;
        public event EventHandler<AppInstallProgressChangedArgs> AppInstallProgressChanged;
        public event EventHandler<AppLaunchedArgs> AppLaunched;
        public event EventHandler<AppUninstalledArgs> AppUninstalled;
        public event EventHandler<InstallingAppAddedArgs> InstallingAppAdded;
        public event EventHandler<InstallingAppRemovedArgs> InstallingAppRemoved;
        public event EventHandler<InstalledAppAddedArgs> InstalledAppAdded;
        public event EventHandler<InstalledAppRemovedArgs> InstalledAppRemoved;
        public event EventHandler<InstalledAppUpdatedArgs> InstalledAppUpdated;

        #endregion

        #region Catalogue

        /// <summary>
        /// The catalogue with each app's images cached and its installed copy linked; the name
        /// tables are filled from the catalogue and the installed registry.
        /// </summary>
        public async Task<List<IxtelinServerApp>> GetServerAppsAsync(StartupOption startupOptions, bool isOfflineMode, string culture = "en-US", CancellationToken cancellationToken = default)
        {
            // startupOptions may be null; the catalogue is then fetched as for an install rather
            // than an uninstall.
            var apps = await _manifestDownloader.GetServerAppsAsync(_analytics, isOfflineMode, locale: culture, cancellationToken: cancellationToken, isUninstall: startupOptions?.IsUninstall ?? false).ConfigureAwait(false);
            // Read once, before the loop. An app that is installed while this call runs is linked
            // only by a later call or by ScanAsync.
            var installedApps = InstalledRegistry.GetApps();
            foreach (var app in apps)
            {
                await CacheImagesAsync(app).ConfigureAwait(false);
                // The name match ignores case, so a registry entry with different casing still
                // links. LocalApp is null when the app is not installed.
                app.LocalApp = installedApps.Find(x => string.Equals(x.InternalName, app.AppInternalName, StringComparison.OrdinalIgnoreCase));
                // The public name falls back to the internal name when the metadata or its public
                // name is missing. The static table is written key by key, so for a given app the
                // most recent call wins.
                IxtelinAppNamesMapping.InternalToPublicMapping[app.AppInternalName] = app.Metadata?.AppPublicName ?? app.AppInternalName;
            }
            foreach (var installedApp in installedApps)
            {
                // Installed apps are mapped with the name the registry holds, which also covers
                // installed apps the catalogue lacks.
                IxtelinAppNamesMapping.InternalToPublicMappingLocal[installedApp.InternalName] = installedApp.PublicName;
            }
            // Stored only after every app's images are cached. If a download throws partway
            // through, the previous catalogue stays in place.
            _serverApps = apps;
            return apps;
        }

        /// <summary>
        /// Scans each catalogue app; found apps new to the registry, or at another version, are
        /// written to it, and registry apps that no longer scan leave it.
        /// </summary>
        public async Task ScanAsync(bool isOfflineMode, string culture, CancellationToken cancellationToken)
        {
            // The catalogue is fetched fresh here and used only for scanning; _serverApps is left
            // as it is.
            var apps = await _manifestDownloader.GetServerAppsAsync(_analytics, isOfflineMode, locale: culture, cancellationToken: cancellationToken).ConfigureAwait(false);
            var registryApps = InstalledRegistry.GetApps();
            var foundApps = new List<IxtelinLocalApp>();
            foreach (var app in apps)
            {
                // CreateLocalApp may give null, and such an app is skipped without being scanned.
                var localApp = app.CreateLocalApp();
                if (localApp != null && AppScanner.ScanApp(localApp))
                {
                    foundApps.Add(localApp);
                }
            }

            // An app counts as changed when the registry lacks it (the lookup gives null) or holds
            // a different version. Example: registry 1.2 and scan 1.3 is written; registry 1.2 and
            // scan 1.2 is skipped. Names are matched exactly here.
            var changedApps = foundApps.Where(x => registryApps.Find(r => r.InternalName == x.InternalName)?.Version != x.Version).ToList();
            if (changedApps.Count > 0)
            {
                // Every changed app is written in one batched call, and no call is made when
                // nothing changed.
                InstalledRegistry.AddOrUpdateApps(changedApps);
            }

            // Each registry app with no exact-name match among the found apps is handed to the
            // registry's own ScanApp, one at a time.
            foreach (var registryApp in registryApps.Where(r => !foundApps.Any(x => x.InternalName == r.InternalName)))
            {
                InstalledRegistry.ScanApp(registryApp.InternalName);
            }

            // Read again after the writes, so the stored catalogue links to the current entries
            // rather than to the list taken before the scan.
            var installedApps = InstalledRegistry.GetApps();
            foreach (var app in _serverApps)
            {
                app.LocalApp = installedApps.Find(x => string.Equals(x.InternalName, app.AppInternalName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The promotions the catalogue gives for the app, keyed by priority, images cached.
        /// </summary>
        public async Task<Dictionary<int, IxtelinServerAppPromotionMaterial>> GetPromoteApps(string appInternalName, bool isOfflineMode, bool isUninstall)
        {
            var promotions = new Dictionary<int, IxtelinServerAppPromotionMaterial>();
            // Fetched again here rather than read from _serverApps, and without a locale argument.
            var apps = await _manifestDownloader.GetServerAppsAsync(_analytics, isOfflineMode, isUninstall: isUninstall).ConfigureAwait(false);
            var app = FindServerApp(apps, appInternalName);
            // An unknown app, or one without promotions, gives an empty dictionary.
            foreach (var promotion in app?.Metadata?.AppPromotions ?? new List<IxtelinServerAppPromotionMaterial>())
            {
                // All three images of a promotion are downloaded even when that promotion is later
                // dropped for having a duplicate priority.
                promotion.PromotionCardBgLocalPath = await _imageCacheDownloader.DownloadAsync(promotion.PromotionCardBgUrl, promotion.AppInternalName).ConfigureAwait(false);
                promotion.PromotionCardLogoLocalPath = await _imageCacheDownloader.DownloadAsync(promotion.PromotionCardLogoUrl, promotion.AppInternalName).ConfigureAwait(false);
                promotion.PromotionPopupImageLocalPath = await _imageCacheDownloader.DownloadAsync(promotion.PromotionPopupImageUrl, promotion.AppInternalName).ConfigureAwait(false);
                // TryAdd keeps the first promotion of a given priority and silently drops later
                // ones with the same priority.
                promotions.TryAdd(promotion.Priority, promotion);
            }
            return promotions;
        }

        public string GetChromaAppPublicName()
        {
            // Returns an empty string, not null, when the catalogue is not loaded, lacks the app
            // or lacks its public name.
            return _serverApps.Find(x => x.AppInternalName == Config.ChromaInternalName)?.Metadata?.AppPublicName ?? string.Empty;
        }

        /// <summary>
        /// Whether the Windows registry holds the legacy module below version 4.
        /// </summary>
        public bool IsSynapse3Installed()
        {
            // Only the first module with the legacy name, across all catalogue apps, is read. With
            // no catalogue loaded the result is false.
            var module = _serverApps.SelectMany(x => x.Modules).FirstOrDefault(x => x.ModuleInternalName == LegacyModuleName);
            if (module == null || string.IsNullOrEmpty(module.VersionRegistryKey))
            {
                return false;
            }
            // A missing or non-string value gives the empty default or null, and neither parses,
            // so the result is false. Example: "3.2.1" has major 3 and gives true; "4.0" gives
            // false.
            var versionStr = RegistryHelper.GetRegistryValue(module.VersionRegistryKey, module.VersionRegistryValueName, string.Empty) as string;
            return Version.TryParse(versionStr, out var version) && version.Major < 4;
        }

        private async Task CacheImagesAsync(IxtelinServerApp app)
        {
            // Without metadata there are no image URLs to cache.
            var metadata = app.Metadata;
            if (metadata == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(metadata.AppIconUrl))
            {
                // The logo file is keyed by internal name. NullIfEmpty turns a failed download
                // into null.
                metadata.AppLogoLocalPath = NullIfEmpty(await _logoDownloader.DownloadAsync(metadata.AppIconUrl, app.AppInternalName).ConfigureAwait(false));
            }

            var toastIcon = metadata.AppToastIcon;
            if (toastIcon != null)
            {
                // Each toast icon is fetched only when its URL is set. Its local path is left as
                // it was otherwise.
                if (!string.IsNullOrEmpty(toastIcon.DefaultIconUrl))
                    toastIcon.DefaultIconLocalPath = NullIfEmpty(await _toastLogoDownloader.DownloadAsync(toastIcon.DefaultIconUrl, app.AppInternalName + "_toast").ConfigureAwait(false));
                if (!string.IsNullOrEmpty(toastIcon.UninstalledIconUrl))
                    toastIcon.UninstalledIconLocalPath = NullIfEmpty(await _toastLogoDownloader.DownloadAsync(toastIcon.UninstalledIconUrl, app.AppInternalName + "_toast_uninstall").ConfigureAwait(false));
            }

            // USP icons are numbered by their position in the list, and entries without a link
            // still advance the count. Example: for app "A", a third entry linking "x.svg" is
            // saved as "A_usp_2.svg" whatever comes before it.
            var uspIndex = 0;
            foreach (var usp in metadata.AppUSP ?? new List<IxtelinServerAppUSP>())
            {
                if (!string.IsNullOrEmpty(usp.USPIconLink))
                    usp.USPIconLinkCache = await _uspDownloader.DownloadAsync(usp.USPIconLink, $"{app.AppInternalName}_usp_{uspIndex}{Path.GetExtension(usp.USPIconLink)}").ConfigureAwait(false);
                uspIndex++;
            }

            foreach (var media in metadata.AppMedia ?? new List<IxtelinServerAppMediaMaterial>())
            {
                // Every media item goes into the images cache under the app's name, and the
                // returned path is stored as given.
                media.AppMediaLocalPath = await _imageCacheDownloader.DownloadAsync(media.MediaUrl, app.AppInternalName).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The downloaders give an empty path on failure; the local app then falls back to the
        /// icon URL.
        /// </summary>
        private static string NullIfEmpty(string path)
        {
            return string.IsNullOrEmpty(path) ? null : path;
        }

        #endregion

        #region Installed apps

        public List<IxtelinLocalApp> GetInstalledApps()
        {
            // Returns whatever the registry holds now; scans and installs change it only through
            // the registry.
            return InstalledRegistry.GetApps();
        }

        #endregion

        #region Detect manager and device

        /// <summary>
        /// True when a newer detect manager was downloaded and extracted beside the app.
        /// </summary>
        public async Task<bool> GetLatestDetectManagerAsync(CancellationToken cancellationToken, bool isDMQa, bool isDMStaging)
        {
            // The token is checked once, before the download; the download itself is not given the
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            var package = await _detectManagerDownloader.DownloadAsync(Config.DetectManagerFileName, isDMQa, isDMStaging).ConfigureAwait(false);
            // An empty path from the downloader ends the call with false, and nothing is
            // extracted.
            if (string.IsNullOrEmpty(package))
            {
                return false;
            }
            // The result of the extraction is returned unchanged.
            return _detectManagerDownloader.ExtractToTargetPath(package, Config.LwiRunningAppPath);
        }

        /// <summary>
        /// Loads the detect manager library and raises IxtelinDeviceConnected for each device it
        /// reports. Its one export, DetMgrGetDevice(index, &amp;vid, &amp;pid, &amp;eid,
        /// &amp;layoutId), returns 0 past the last device.
        /// </summary>
        public Task InitDetectManager()
        {
            // Runs on the thread pool so that loading the library and walking the devices do not
            // block the caller.
            return Task.Run(() =>
            {
                // A missing library file completes the task with no devices and only a warning.
                if (!File.Exists(Config.DetectManagerCoreFile))
                {
                    _logger.LogWarning("No detect manager at " + Config.DetectManagerCoreFile);
                    return;
                }

                // Loaded once per hub; later calls enumerate again with the same handle.
                if (_detectManager == IntPtr.Zero)
                {
                    _detectManager = NativeLibrary.Load(Config.DetectManagerCoreFile);
                }

                // NativeLibrary.GetExport throws when the export is missing, which faults the
                // returned task. All devices are read before the first event is raised.
                foreach (var device in ReadDevices(NativeLibrary.GetExport(_detectManager, "DetMgrGetDevice")))
                {
                    // VID and PID print as four uppercase hex digits; for example, a VID of 0x1A2B
                    // prints as 1A2B.
                    _logger.LogInformation($"Device connected: {device.VID:X4}:{device.PID:X4}");
                    // Handlers run on the thread-pool thread, not the caller's.
                    IxtelinDeviceConnected?.Invoke(this, device);
                }
            });
        }

        public Task<IxtelinDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken, uint vid, uint pid, uint eid, uint layoutId, bool isDeviceStaging)
        {
            // Passed straight to the device info downloader, cancellation included.
            return _deviceInfoDownloader.DownloadAsync(cancellationToken, vid, pid, eid, layoutId, isDeviceStaging);
        }

        private static unsafe List<IxtelinDeviceEventArgs> ReadDevices(IntPtr export)
        {
            // Casts the raw export to an unmanaged cdecl function pointer that takes an index and
            // four out pointers and returns an int. The native export must match this exact
            // signature.
            var getDevice = (delegate* unmanaged[Cdecl]<int, uint*, uint*, uint*, uint*, int>)export;
            var devices = new List<IxtelinDeviceEventArgs>();
            uint vid, pid, eid, layoutId;
            // Indices start at 0 and go up by one until the function returns 0, and the out values
            // of that last call are discarded. Example: two devices give calls for 0, 1 and 2; the
            // call for 2 returns 0, so the list holds two entries.
            for (var index = 0; getDevice(index, &vid, &pid, &eid, &layoutId) != 0; index++)
            {
                // The four locals are reused by each call, so their current values are copied into
                // each new record.
                devices.Add(new IxtelinDeviceEventArgs(vid, pid, eid, layoutId));
            }
            return devices;
        }

        #endregion

        #region Install

        /// <summary>
        /// One queued pass: an install, update or repair of a catalogue app, or an uninstall of an
        /// installed one.
        /// </summary>
        private class InstallJob
        {
            /// <summary>
            /// The app being worked on; it is disposed once the pass leaves the queue.
            /// </summary>
            public AppInstallItem Item;
            /// <summary>
            /// Sends the pass to RunUninstallAsync. Pause refuses an uninstall, and a failed
            /// uninstall is never kept as failed.
            /// </summary>
            public bool IsUninstall;
            /// <summary>
            /// Allows only a cached installer. With no cache the pass fails with
            /// ChecksumFailedException instead of downloading, and EnqueueAsync passes the flag as
            /// the offline flag.
            /// </summary>
            public bool IsChecksumOnly;
            /// <summary>
            /// Set once its entry into the queue has been announced; the runner takes only these.
            /// </summary>
            public bool IsAnnounced;
            /// <summary>
            /// Set when an install, update or repair failed; it stays listed, and is not run, until
            /// it is queued again or cancelled.
            /// </summary>
            public bool IsFailed;
            /// <summary>
            /// Volatile because UI calls set these flags while the runner reads them on another
            /// thread.
            /// </summary>
            public volatile bool IsPaused;
            public volatile bool IsCancelled;
            /// <summary>
            /// The status to return to on Resume; Pause sets it before setting IsPaused.
            /// </summary>
            public InstallStatus StatusBeforePause;
            /// <summary>
            /// Completed once to wake a paused pass. Resume swaps in a fresh source before
            /// completing the old one, so the next pause waits on a source that is not yet
            /// completed.
            /// </summary>
            public volatile TaskCompletionSource Resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Guards _jobs, _currentJob, _queueRunner and the IsAnnounced and IsFailed flags.
        /// </summary>
        private readonly object _queueLock = new object();
        /// <summary>
        /// Jobs in arrival order: waiting, running and failed passes, with at most one per app
        /// name.
        /// </summary>
        private readonly List<InstallJob> _jobs = new List<InstallJob>();
        /// <summary>
        /// The pass the runner is working on, or null between passes.
        /// </summary>
        private InstallJob _currentJob;
        /// <summary>
        /// The runner task, or null when idle. It is set and cleared only under the lock, so at
        /// most one runner exists at a time.
        /// </summary>
        private Task _queueRunner;

        public Task InstallAsync(string appInternalName, bool isChecksumOnly = false, string epName = null, string epHash = null, bool isStaging = false)
        {
            return EnqueueAsync(appInternalName, InstallOverrideTypes.Install, isChecksumOnly, epName, epHash, isStaging);
        }

        public Task UpdateAsync(string appInternalName)
        {
            // An update is never checksum-only, so a missing cache leads to a download.
            return EnqueueAsync(appInternalName, InstallOverrideTypes.Update, false);
        }

        /// <summary>
        /// Offline, only a complete cached installer is used.
        /// </summary>
        public Task RepairAsync(string appInternalName, bool isOfflineMode)
        {
            // isOfflineMode becomes the checksum-only flag, so an offline repair with no cached
            // installer fails instead of downloading.
            return EnqueueAsync(appInternalName, InstallOverrideTypes.Repair, isOfflineMode);
        }

        /// <summary>
        /// Queues the uninstall of an installed app; the uninstaller needs no catalogue, so it
        /// runs offline as well.
        /// </summary>
        public void Uninstall(string appInternalName, bool isOfflineMode)
        {
            var localApp = InstalledRegistry.GetApp(appInternalName);
            if (localApp == null)
            {
                _logger.LogWarning($"Uninstall {appInternalName}: not installed.");
                return;
            }
            // The catalogue app is null when the stored catalogue lacks it. The item is built with
            // the Install override type, and the job flag is what marks it as an uninstall.
            Enqueue(new InstallJob() { Item = new AppInstallItem(FindServerApp(_serverApps, appInternalName), localApp, InstallOverrideTypes.Install), IsUninstall = true }, InstallStatus.WaitingForUninstalling);
        }

        public List<IxtelinLocalApp> GetInstallingApps()
        {
            lock (_queueLock)
            {
                // Copied under the lock so callers can enumerate it while the runner changes the
                // list. It includes the current pass and any failed passes.
                return _jobs.Select(x => x.Item.LocalApp).ToList();
            }
        }

        public List<IxtelinLocalApp> GetWaitingApps()
        {
            lock (_queueLock)
            {
                // Leaves out only the current pass, so failed passes count as waiting.
                return _jobs.Where(x => x != _currentJob).Select(x => x.Item.LocalApp).ToList();
            }
        }

        /// <summary>
        /// A download stops where it is and goes on from there on Resume; a pass waiting its turn,
        /// or waiting to run its installer, holds there. A running installer cannot be paused.
        /// </summary>
        public void Pause(string appInternalName)
        {
            var job = FindJob(appInternalName);
            var status = job?.Item.InstallStatus ?? InstallStatus.None;
            // Only an install pass that is waiting, downloading or waiting to install can be
            // paused. Anything else, including a second pause, is ignored silently.
            if (job == null || job.IsPaused || job.IsUninstall || !(status.IsWaitForDownload() || status.IsDownloading() || status.IsWaitForInstall()))
            {
                return;
            }
            // Saved before IsPaused is set so that Resume always finds a value.
            job.StatusBeforePause = status;
            // IsPaused must be set before TryCancel: DownloadInstallerAsync treats the
            // cancellation as a pause only when this flag is already true.
            job.IsPaused = true;
            job.Item.TryCancel();
            // A pass waiting to install shows InstallPaused; one waiting for or in a download
            // shows DownloadPaused.
            SetStatus(job, status.IsWaitForInstall() ? InstallStatus.InstallPaused : InstallStatus.DownloadPaused);
        }

        public void Resume(string appInternalName)
        {
            var job = FindJob(appInternalName);
            if (job == null || !job.IsPaused)
            {
                return;
            }
            job.IsPaused = false;
            // A fresh token is needed because Pause cancelled the old one.
            job.Item.ResetCancelToken();
            // A pass paused mid-download shows Resuming until the download loop sets Downloading
            // again; other passes return to their saved status.
            SetStatus(job, job.StatusBeforePause.IsDownloading() ? InstallStatus.Resuming : job.StatusBeforePause);
            // The new source is in place before the old one completes, so a woken waiter that
            // loops sees IsPaused false and goes on, while a later Pause waits on the new source.
            var resumed = job.Resumed;
            job.Resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            resumed.TrySetResult();
        }

        /// <summary>
        /// A waiting pass leaves the queue at once; the current one stops at its next step. A
        /// running installer or uninstaller is not stopped.
        /// </summary>
        public void Cancel(string appInternalName)
        {
            var job = FindJob(appInternalName);
            // Installing and Uninstalling are refused because the running process is not stopped;
            // a repeated cancel is also ignored.
            if (job == null || job.IsCancelled || job.Item.InstallStatus == InstallStatus.Installing || job.Item.InstallStatus == InstallStatus.Uninstalling)
            {
                return;
            }
            // Flagged before TryCancel so the runner's catch filters see a cancel rather than a
            // pause or an error.
            job.IsCancelled = true;
            job.Item.TryCancel();
            bool isWaiting;
            lock (_queueLock)
            {
                // Removed only when it is not the current pass. A failed pass is never current, so
                // cancelling it also takes it out here.
                isWaiting = job != _currentJob && _jobs.Remove(job);
            }
            if (isWaiting)
            {
                // The status becomes None, then the removal event is raised and the item disposed.
                LeaveQueue(job, InstallStatus.None);
                return;
            }
            // The current pass is only flagged here. Completing Resumed wakes a pass held by a
            // pause, and WaitWhilePausedAsync then throws, after which the runner removes the
            // pass.
            SetStatus(job, InstallStatus.Cancelling);
            job.Resumed.TrySetResult();
        }

        /// <summary>
        /// Starts the primary module's launcher for the signed-in user, elevated only when the
        /// module asks for it.
        /// </summary>
        public void Launch(string appInternalName)
        {
            var app = InstalledRegistry.GetApp(appInternalName);
            var module = app?.PrimaryModule;
            if (module == null || string.IsNullOrEmpty(module.LauncherPath))
            {
                // Throws when the app is not installed, has no primary module or has no launcher
                // path.
                throw new InvalidOperationException($"{appInternalName} has no launcher.");
            }

            // The module's flag decides between the elevated and the non-elevated start, both
            // under the signed-in user.
            if (module.LaunchRequireAdmin)
            {
                AppLaunchHelper.StartProcessOnOsLoginUser(module.LauncherPath, module.LaunchArgs);
            }
            else
            {
                AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(module.LauncherPath, module.LaunchArgs);
            }
            // Raised once the start call returns; the launched process is not watched.
            AppLaunched?.Invoke(this, new AppLaunchedArgs(app));
        }

        public void Reboot()
        {
            // /r restarts Windows and /t 0 removes the delay. The Process object is disposed at
            // once, without waiting.
            Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }

        private async Task EnqueueAsync(string appInternalName, InstallOverrideTypes overrideType, bool isChecksumOnly, string epName = null, string epHash = null, bool isStaging = false)
        {
            // The stored catalogue is tried first. Only on a miss is the catalogue fetched, with
            // the checksum-only flag as the offline flag and the ep values and staging flag passed
            // on; an app still missing throws.
            var serverApp = FindServerApp(_serverApps, appInternalName);
            if (serverApp == null)
            {
                var apps = await _manifestDownloader.GetServerAppsAsync(_analytics, isChecksumOnly, epName, epHash, isStaging).ConfigureAwait(false);
                serverApp = FindServerApp(apps, appInternalName)
                    ?? throw new InvalidOperationException($"{appInternalName} is not in the catalogue.");
            }

            // Example: Update maps to WaitingForUpdating, Repair to WaitingForRepairing, and
            // Install or anything else to Queued.
            var status = overrideType switch
            {
                InstallOverrideTypes.Update => InstallStatus.WaitingForUpdating,
                InstallOverrideTypes.Repair => InstallStatus.WaitingForRepairing,
                _ => InstallStatus.Queued
            };
            // The local app is built fresh from the catalogue entry, not taken from the registry.
            Enqueue(new InstallJob() { Item = new AppInstallItem(serverApp, serverApp.CreateLocalApp(), overrideType), IsChecksumOnly = isChecksumOnly }, status);
        }

        private void Enqueue(InstallJob job, InstallStatus status)
        {
            // Status and error code are reset before the duplicate check, so a job rejected as a
            // duplicate also has them reset.
            job.Item.InstallStatus = status;
            job.Item.InstallerErrorCode = InstallerErrorCodes.None;
            InstallJob failedJob;
            lock (_queueLock)
            {
                // Matched ignoring case. A live entry rejects the new job and its item is
                // disposed; a failed entry is replaced by the new job.
                var queuedJob = _jobs.FirstOrDefault(x => string.Equals(x.Item.AppInternalName, job.Item.AppInternalName, StringComparison.OrdinalIgnoreCase));
                if (queuedJob != null && !queuedJob.IsFailed)
                {
                    _logger.LogInformation($"{job.Item.AppInternalName} is already queued.");
                    job.Item.Dispose();
                    return;
                }
                failedJob = queuedJob;
                // When no entry exists, removing null leaves the list unchanged.
                _jobs.Remove(failedJob);
                _jobs.Add(job);
            }
            if (failedJob != null)
            {
                // The failed entry leaves with its own status, so only its removal event is raised
                // and its item disposed.
                LeaveQueue(failedJob, failedJob.Item.InstallStatus);
            }
            // The UI hears of the new pass before its status, and both come after the list change.
            InstallingAppAdded?.Invoke(this, new InstallingAppAddedArgs(job.Item.LocalApp));
            SetStatus(job, status);
            lock (_queueLock)
            {
                // Announced only after both events, so the runner never starts a pass the UI has
                // not been told about. The runner checks and clears _queueRunner under this same
                // lock, so a job announced as the runner exits still gets a new runner.
                job.IsAnnounced = true;
                _queueRunner ??= Task.Run(RunQueueAsync);
            }
        }

        /// <summary>
        /// Runs the queued passes one at a time, in order.
        /// </summary>
        private async Task RunQueueAsync()
        {
            while (true)
            {
                InstallJob job;
                lock (_queueLock)
                {
                    // Failed entries stay listed but are skipped, and unannounced ones wait until
                    // Enqueue has finished announcing them.
                    job = _jobs.FirstOrDefault(x => x.IsAnnounced && !x.IsFailed);
                    _currentJob = job;
                    if (job == null)
                    {
                        // Cleared under the lock, so the next Enqueue starts a new runner.
                        _queueRunner = null;
                        return;
                    }
                }

                InstallStatus endStatus;
                try
                {
                    // Each pass runs to its end before the next one is picked.
                    endStatus = job.IsUninstall ? await RunUninstallAsync(job).ConfigureAwait(false) : await RunInstallAsync(job).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (job.IsCancelled)
                {
                    // A cancelled pass leaves the queue with status None, with no error code set.
                    endStatus = InstallStatus.None;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"{job.Item} failed: {ex}");
                    job.Item.InstallerErrorCode = InstallerErrorCodes.UnknownError;
                    // The status at the moment of failure sets the kind: a pass still waiting for
                    // or in a download ends DownloadFailed, and any later stage ends
                    // InstallFailed.
                    endStatus = job.Item.InstallStatus.IsDownloading() || job.Item.InstallStatus.IsWaitForDownload() ? InstallStatus.DownloadFailed : InstallStatus.InstallFailed;
                }

                // A failed install, update or repair stays listed with its status and error code.
                lock (_queueLock)
                {
                    // Example: an install failing in its download stays listed as DownloadFailed;
                    // an uninstall that fails is removed with UninstallFailed; a cancelled install
                    // is removed with None.
                    job.IsFailed = !job.IsUninstall && !job.IsCancelled && (endStatus.IsDownloadFailed() || endStatus.IsInstallFailed());
                    if (!job.IsFailed)
                    {
                        _jobs.Remove(job);
                    }
                    _currentJob = null;
                }
                if (job.IsFailed)
                {
                    // Raised outside the lock. The pass stays in the list and the runner goes on
                    // to the next one.
                    SetStatus(job, endStatus);
                    continue;
                }
                LeaveQueue(job, endStatus);
            }
        }

        private void LeaveQueue(InstallJob job, InstallStatus endStatus)
        {
            // The status event is raised only on a change, so a pass already at its end status
            // does not repeat it.
            if (job.Item.InstallStatus != endStatus)
            {
                SetStatus(job, endStatus);
            }
            InstallingAppRemoved?.Invoke(this, new InstallingAppRemovedArgs(job.Item.LocalApp));
            // Disposed after the removal event, so handlers still see the item's local app.
            job.Item.Dispose();
        }

        /// <summary>
        /// Downloads every module's installer, runs them in order and confirms the result with
        /// AppScanner before the app goes into the installed registry.
        /// </summary>
        private async Task<InstallStatus> RunInstallAsync(InstallJob job)
        {
            var item = job.Item;
            // A pass paused while still queued holds here before any work.
            await WaitWhilePausedAsync(job).ConfigureAwait(false);
            SetStatus(job, InstallStatus.Preparing);
            Directory.CreateDirectory(_downloadFolder);
            // One cache answer for the whole app decides, for every module, whether its installer
            // comes from the folder or is downloaded.
            var hasCache = item.LocalApp.HasInstallFileCache(_downloadFolder);
            foreach (var module in item.AppModuleInstallItems)
            {
                module.TryDeleteTheOldInstallerFile(_downloadFolder);
                var installerPath = Path.Combine(_downloadFolder, module.GetInstallerFileName());
                if (hasCache)
                {
                    // With a cache, progress shows each file as fully downloaded: total and
                    // downloaded bytes both equal its size.
                    var size = new FileInfo(installerPath).Length;
                    module.LocalAppModule.InstallProgress.TotalDownloadBytes = size;
                    module.LocalAppModule.InstallProgress.DownloadedBytes = size;
                    continue;
                }
                if (job.IsChecksumOnly)
                {
                    // With no cache, a checksum-only pass fails before anything is downloaded.
                    item.InstallerErrorCode = InstallerErrorCodes.ChecksumFailedException;
                    return InstallStatus.DownloadFailed;
                }
                if (!await DownloadInstallerAsync(job, module, installerPath).ConfigureAwait(false))
                {
                    return InstallStatus.DownloadFailed;
                }
            }
            // The total is recomputed once all installers are present, including when every one
            // was cached.
            item.CalculateTotalInstallProgress();
            RaiseProgress(item);

            // A pause taken before this point is honoured at the wait that follows. Once
            // Installing is set, Pause and Cancel both refuse the pass.
            SetStatus(job, InstallStatus.InstallPreparing);
            await WaitWhilePausedAsync(job).ConfigureAwait(false);
            SetStatus(job, InstallStatus.Installing);
            var needsReboot = false;
            foreach (var module in item.AppModuleInstallItems)
            {
                var progress = module.LocalAppModule.InstallProgress;
                // The simulator's callback writes this module's percentage and recomputes the app
                // total. It is disposed at the end of each iteration.
                using var simulator = new InstallProgressSimulator(p =>
                {
                    progress.InstallProgressPercentage = p;
                    item.CalculateTotalInstallProgress();
                    RaiseProgress(item);
                });
                simulator.Start();
                int exitCode;
                try
                {
                    // Trim drops the joining space when a part is empty; for example, "/S" and ""
                    // give "/S".
                    var arguments = $"{module.InstallArguments} {module.InstallLocationArguments}".Trim();
                    exitCode = await RunProcessAsync(Path.Combine(_downloadFolder, module.GetInstallerFileName()), arguments).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    simulator.Failed();
                    _logger.LogError($"Run the installer of {module} failed: {ex}");
                    item.InstallerErrorCode = InstallerErrorCodes.UnknownError;
                    return InstallStatus.InstallFailed;
                }

                // Exit code 0 or the reboot code counts as success. Any other code is mapped by
                // the module and stops the remaining modules.
                if (exitCode != 0 && exitCode != (int)InstallerErrorCodes.Reboot)
                {
                    simulator.Failed();
                    item.InstallerErrorCode = module.ParseInstallerErrorCode(exitCode);
                    return InstallStatus.InstallFailed;
                }
                simulator.Complete();
                // Accumulates across modules: one module that exits with the reboot code or asks
                // for a restart makes the whole pass report Reboot.
                needsReboot |= exitCode == (int)InstallerErrorCodes.Reboot || module.InstallRequireReboot;
            }

            SetStatus(job, InstallStatus.VersionDetecting);
            // The scan must find the app. Otherwise nothing goes into the registry, even though
            // the installers ran.
            if (!AppScanner.ScanApp(item.LocalApp))
            {
                item.InstallerErrorCode = InstallerErrorCodes.UnknownError;
                return InstallStatus.VersionDetectionFailed;
            }
            InstalledRegistry.AddOrUpdateApp(item.LocalApp);
            // On success the error code tells the UI whether a restart is needed.
            item.InstallerErrorCode = needsReboot ? InstallerErrorCodes.Reboot : InstallerErrorCodes.None;
            SetStatus(job, InstallStatus.InstallSuccessful);
            AppInstalled?.Invoke(this, new AppInstalledArgs(item.LocalApp, item.OverrideType));
            return InstallStatus.InstallSuccessful;
        }

        /// <summary>
        /// Downloads one installer into a ".download" file, which becomes the installer when
        /// complete. A pause keeps the partial file, and the download goes on from its end.
        /// </summary>
        private async Task<bool> DownloadInstallerAsync(InstallJob job, AppModuleInstallItem module, string installerPath)
        {
            var item = job.Item;
            var progress = module.LocalAppModule.InstallProgress;
            // The partial file sits beside the installer and keeps its bytes across pauses.
            var partialPath = installerPath + ".download";
            while (true)
            {
                // Each round of the loop, including one after a pause, first waits out any pause
                // and then marks Downloading.
                await WaitWhilePausedAsync(job).ConfigureAwait(false);
                SetStatus(job, InstallStatus.Downloading);
                try
                {
                    // The bytes already on disk give the resume offset; with no partial file the
                    // offset is 0.
                    var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
                    var request = new HttpRequestMessage(HttpMethod.Get, module.DownloadURL);
                    if (existing > 0)
                    {
                        // Asks for bytes from the offset to the end; for example, 1,048,576 bytes
                        // on disk requests "bytes=1048576-".
                        request.Headers.Range = new RangeHeaderValue(existing, null);
                    }
                    // ResponseHeadersRead lets the body stream rather than be buffered. The item
                    // token cancels the request on a pause or a cancel.
                    using var response = await _httpClientFactory.CreateClient().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, item.CT).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        item.InstallerErrorCode = GetDownloadErrorCode(response.StatusCode);
                        _logger.LogError($"Download {module.DownloadURL} failed with status {(int)response.StatusCode}.");
                        return false;
                    }
                    // A server that ignores the range answers 200 with the whole file, so the
                    // partial file is rewritten from the start.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        existing = 0;
                    }
                    // Example: 1,000 bytes on disk and a 206 answer with Content-Length 9,000 give
                    // a total of 10,000, with 1,000 already done. A missing length counts as 0.
                    progress.TotalDownloadBytes = existing + (response.Content.Headers.ContentLength ?? 0);
                    progress.DownloadedBytes = existing;

                    using (var source = await response.Content.ReadAsStreamAsync(item.CT).ConfigureAwait(false))
                    using (var target = new FileStream(partialPath, existing > 0 ? FileMode.Append : FileMode.Create))
                    {
                        // The same buffer size Stream.CopyTo uses by default.
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await source.ReadAsync(buffer, item.CT).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, read), item.CT).ConfigureAwait(false);
                            progress.DownloadedBytes += read;
                            item.CalculateTotalInstallProgress();
                            RaiseProgress(item);
                        }
                    }
                    // Renamed only after both streams are closed, overwriting any older installer,
                    // so the installer name never holds a partial file.
                    File.Move(partialPath, installerPath, true);
                    return true;
                }
                catch (OperationCanceledException) when (job.IsPaused && !job.IsCancelled)
                {
                    _logger.LogInformation($"Download of {module} paused at {progress.DownloadedBytes} bytes.");
                }
                catch (HttpRequestException ex)
                {
                    _logger.LogError($"Download {module.DownloadURL} failed: {ex}");
                    // Any transport failure is reported as an unreachable network; other
                    // exceptions go up to the runner.
                    item.InstallerErrorCode = InstallerErrorCodes.NetworkNotReachable;
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs the primary module's uninstaller, then takes the app out of the installed registry.
        /// </summary>
        private async Task<InstallStatus> RunUninstallAsync(InstallJob job)
        {
            var item = job.Item;
            // Progress is kept on the installed app's own record, not per module.
            var progress = item.LocalApp.InstallProgress;
            SetStatus(job, InstallStatus.Uninstalling);
            using var simulator = new InstallProgressSimulator(p =>
            {
                progress.UninstallProgressPercentage = p;
                RaiseProgress(item);
            });
            simulator.Start();
            int exitCode;
            try
            {
                // Only one process is run, using the item's uninstaller path and arguments.
                exitCode = await RunProcessAsync(item.UninstallerPath, item.UninstallArguments).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                simulator.Failed();
                _logger.LogError($"Run the uninstaller of {item} failed: {ex}");
                item.InstallerErrorCode = InstallerErrorCodes.UnknownError;
                return InstallStatus.UninstallFailed;
            }

            if (exitCode != 0 && exitCode != (int)InstallerErrorCodes.Reboot)
            {
                simulator.Failed();
                // The exit code is stored directly as the error code, without the per-module
                // mapping that installs use.
                item.InstallerErrorCode = (InstallerErrorCodes)exitCode;
                return InstallStatus.UninstallFailed;
            }
            simulator.Complete();
            // The app leaves the registry only after a successful exit.
            InstalledRegistry.RemoveApp(item.LocalApp.InternalName);
            // Exit code 0 clears the error; the reboot code leaves Reboot so the UI can ask for a
            // restart.
            item.InstallerErrorCode = exitCode == 0 ? InstallerErrorCodes.None : InstallerErrorCodes.Reboot;
            SetStatus(job, InstallStatus.UninstallSuccessful);
            AppUninstalled?.Invoke(this, new AppUninstalledArgs(item.LocalApp));
            return InstallStatus.UninstallSuccessful;
        }

        private static async Task<int> RunProcessAsync(string path, string arguments)
        {
            // UseShellExecute false starts the file directly. The working directory is the file's
            // own folder, so relative paths inside the installer resolve there.
            using var process = Process.Start(new ProcessStartInfo(path, arguments ?? string.Empty)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path)
            });
            // Waits with no timeout, for as long as the process runs.
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode;
        }

        /// <summary>
        /// A paused pass holds here until it is resumed or cancelled.
        /// </summary>
        private static async Task WaitWhilePausedAsync(InstallJob job)
        {
            while (true)
            {
                // The source is read before the flags are checked, so a Resume between the check
                // and the await still completes the source being awaited.
                var resumed = job.Resumed;
                if (!job.IsPaused || job.IsCancelled)
                    break;
                await resumed.Task.ConfigureAwait(false);
            }
            if (job.IsCancelled)
            {
                // The runner catches this as a cancel because IsCancelled is set, and ends the
                // pass with status None.
                throw new OperationCanceledException();
            }
        }

        private static InstallerErrorCodes GetDownloadErrorCode(HttpStatusCode statusCode)
        {
            // Example: 404 maps to FileNotFoundError_CDN; any status not listed, such as 403, maps
            // to DownloadServerError_CDN.
            return statusCode switch
            {
                HttpStatusCode.NotFound => InstallerErrorCodes.FileNotFoundError_CDN,
                HttpStatusCode.TooManyRequests => InstallerErrorCodes.ServerError_RetryLater,
                HttpStatusCode.InternalServerError => InstallerErrorCodes.ServerError_InternalServerError,
                HttpStatusCode.ServiceUnavailable => InstallerErrorCodes.ServerError_ServiceUnavailable,
                _ => InstallerErrorCodes.DownloadServerError_CDN
            };
        }

        private void SetStatus(InstallJob job, InstallStatus status)
        {
            // The event carries only the local app and override type, so handlers read the new
            // status from the item, which is set first.
            job.Item.InstallStatus = status;
            AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(job.Item.LocalApp, job.Item.OverrideType));
        }

        private void RaiseProgress(AppInstallItem item)
        {
            AppInstallProgressChanged?.Invoke(this, new AppInstallProgressChangedArgs(item.LocalApp));
        }

        private InstallJob FindJob(string appInternalName)
        {
            lock (_queueLock)
            {
                // Matched ignoring case, the same way Enqueue checks for duplicates.
                return _jobs.Find(x => string.Equals(x.Item.AppInternalName, appInternalName, StringComparison.OrdinalIgnoreCase));
            }
        }

        private static IxtelinServerApp FindServerApp(List<IxtelinServerApp> apps, string appInternalName)
        {
            // Returns null when no app has the name, compared ignoring case.
            return apps.Find(x => string.Equals(x.AppInternalName, appInternalName, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        public void Dispose()
        {
            // Only the registry is disposed here.
            InstalledRegistry.Dispose();
        }
    }
}
