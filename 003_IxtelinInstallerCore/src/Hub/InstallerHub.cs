using System.Runtime.InteropServices;
using Ixtelin.Analytics;
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Common;
using Ixtelin.Installer.Core.Downloader;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Install;
using Ixtelin.Installer.Core.Models;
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
        private readonly ManifestDownloader _manifestDownloader;
        private readonly IxtelinAppLogoDownloader _logoDownloader;
        private readonly IxtelinAppToastLogoDownloader _toastLogoDownloader;
        private readonly IxtelinAppUspDownloader _uspDownloader;
        private readonly IxtelinAppImageCacheDownloader _imageCacheDownloader;
        private readonly IxtelinDetectManagerDownloader _detectManagerDownloader;
        private readonly IxtelinDeviceInfoDownloader _deviceInfoDownloader;
        private List<IxtelinServerApp> _serverApps = new List<IxtelinServerApp>();
        private IntPtr _detectManager;

        public InstallerHub(ILogger logger, IHttpClientFactory httpClientFactory, InstallerConfiguration configuration, IxtelinAnalytics analytics, string dataFolder, string cacheFolder, string downloadFolder)
        {
            _logger = logger;
            _analytics = analytics;
            _downloadFolder = downloadFolder;
            var statDataDownloader = new IxtelinAppStatDataDownloader(httpClientFactory, logger);
            _manifestDownloader = new ManifestDownloader(configuration, httpClientFactory, statDataDownloader, cacheFolder, logger);
            _logoDownloader = new IxtelinAppLogoDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "logo"));
            _toastLogoDownloader = new IxtelinAppToastLogoDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "toast"));
            _uspDownloader = new IxtelinAppUspDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "usp"));
            _imageCacheDownloader = new IxtelinAppImageCacheDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "images"));
            _detectManagerDownloader = new IxtelinDetectManagerDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "dm"));
            _deviceInfoDownloader = new IxtelinDeviceInfoDownloader(httpClientFactory, logger, Path.Combine(cacheFolder, "device"));

            Directory.CreateDirectory(dataFolder);
            InstalledRegistry = new InstalledRegistry(dataFolder, logger);
            InstalledRegistry.InstalledAppAdded += (s, e) => InstalledAppAdded?.Invoke(this, e);
            InstalledRegistry.InstalledAppRemoved += (s, e) => InstalledAppRemoved?.Invoke(this, e);
            InstalledRegistry.InstalledAppUpdated += (s, e) => InstalledAppUpdated?.Invoke(this, e);
        }

        internal InstalledRegistry InstalledRegistry { get; }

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
            var apps = await _manifestDownloader.GetServerAppsAsync(_analytics, isOfflineMode, locale: culture, cancellationToken: cancellationToken, isUninstall: startupOptions?.IsUninstall ?? false).ConfigureAwait(false);
            var installedApps = InstalledRegistry.GetApps();
            foreach (var app in apps)
            {
                await CacheImagesAsync(app).ConfigureAwait(false);
                app.LocalApp = installedApps.Find(x => string.Equals(x.InternalName, app.AppInternalName, StringComparison.OrdinalIgnoreCase));
                IxtelinAppNamesMapping.InternalToPublicMapping[app.AppInternalName] = app.Metadata?.AppPublicName ?? app.AppInternalName;
            }
            foreach (var installedApp in installedApps)
            {
                IxtelinAppNamesMapping.InternalToPublicMappingLocal[installedApp.InternalName] = installedApp.PublicName;
            }
            _serverApps = apps;
            return apps;
        }

        /// <summary>
        /// Scans each catalogue app; found apps new to the registry, or at another version, are
        /// written to it, and registry apps that no longer scan leave it.
        /// </summary>
        public async Task ScanAsync(bool isOfflineMode, string culture, CancellationToken cancellationToken)
        {
            var apps = await _manifestDownloader.GetServerAppsAsync(_analytics, isOfflineMode, locale: culture, cancellationToken: cancellationToken).ConfigureAwait(false);
            var registryApps = InstalledRegistry.GetApps();
            var foundApps = new List<IxtelinLocalApp>();
            foreach (var app in apps)
            {
                var localApp = app.CreateLocalApp();
                if (localApp != null && AppScanner.ScanApp(localApp))
                {
                    foundApps.Add(localApp);
                }
            }

            var changedApps = foundApps.Where(x => registryApps.Find(r => r.InternalName == x.InternalName)?.Version != x.Version).ToList();
            if (changedApps.Count > 0)
            {
                InstalledRegistry.AddOrUpdateApps(changedApps);
            }

            foreach (var registryApp in registryApps.Where(r => !foundApps.Any(x => x.InternalName == r.InternalName)))
            {
                InstalledRegistry.ScanApp(registryApp.InternalName);
            }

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
            var apps = await _manifestDownloader.GetServerAppsAsync(_analytics, isOfflineMode, isUninstall: isUninstall).ConfigureAwait(false);
            var app = apps.Find(x => string.Equals(x.AppInternalName, appInternalName, StringComparison.OrdinalIgnoreCase));
            foreach (var promotion in app?.Metadata?.AppPromotions ?? new List<IxtelinServerAppPromotionMaterial>())
            {
                promotion.PromotionCardBgLocalPath = await _imageCacheDownloader.DownloadAsync(promotion.PromotionCardBgUrl, promotion.AppInternalName).ConfigureAwait(false);
                promotion.PromotionCardLogoLocalPath = await _imageCacheDownloader.DownloadAsync(promotion.PromotionCardLogoUrl, promotion.AppInternalName).ConfigureAwait(false);
                promotion.PromotionPopupImageLocalPath = await _imageCacheDownloader.DownloadAsync(promotion.PromotionPopupImageUrl, promotion.AppInternalName).ConfigureAwait(false);
                promotions.TryAdd(promotion.Priority, promotion);
            }
            return promotions;
        }

        public string GetChromaAppPublicName()
        {
            return _serverApps.Find(x => x.AppInternalName == Config.ChromaInternalName)?.Metadata?.AppPublicName ?? string.Empty;
        }

        /// <summary>
        /// Whether the Windows registry holds the legacy module below version 4.
        /// </summary>
        public bool IsSynapse3Installed()
        {
            var module = _serverApps.SelectMany(x => x.Modules).FirstOrDefault(x => x.ModuleInternalName == LegacyModuleName);
            if (module == null || string.IsNullOrEmpty(module.VersionRegistryKey))
            {
                return false;
            }
            var versionStr = RegistryHelper.GetRegistryValue(module.VersionRegistryKey, module.VersionRegistryValueName, string.Empty) as string;
            return Version.TryParse(versionStr, out var version) && version.Major < 4;
        }

        private async Task CacheImagesAsync(IxtelinServerApp app)
        {
            var metadata = app.Metadata;
            if (metadata == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(metadata.AppIconUrl))
            {
                metadata.AppLogoLocalPath = NullIfEmpty(await _logoDownloader.DownloadAsync(metadata.AppIconUrl, app.AppInternalName).ConfigureAwait(false));
            }

            var toastIcon = metadata.AppToastIcon;
            if (toastIcon != null)
            {
                if (!string.IsNullOrEmpty(toastIcon.DefaultIconUrl))
                    toastIcon.DefaultIconLocalPath = NullIfEmpty(await _toastLogoDownloader.DownloadAsync(toastIcon.DefaultIconUrl, app.AppInternalName).ConfigureAwait(false));
                if (!string.IsNullOrEmpty(toastIcon.UninstalledIconUrl))
                    toastIcon.UninstalledIconLocalPath = NullIfEmpty(await _toastLogoDownloader.DownloadAsync(toastIcon.UninstalledIconUrl, app.AppInternalName + "_uninstalled").ConfigureAwait(false));
            }

            var uspIndex = 0;
            foreach (var usp in metadata.AppUSP ?? new List<IxtelinServerAppUSP>())
            {
                if (!string.IsNullOrEmpty(usp.USPIconLink))
                    usp.USPIconLinkCache = await _uspDownloader.DownloadAsync(usp.USPIconLink, $"{app.AppInternalName}_usp_{uspIndex}{Path.GetExtension(usp.USPIconLink)}").ConfigureAwait(false);
                uspIndex++;
            }

            foreach (var media in metadata.AppMedia ?? new List<IxtelinServerAppMediaMaterial>())
            {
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

        #region Installed and installing apps

        public List<IxtelinLocalApp> GetInstalledApps()
        {
            return InstalledRegistry.GetApps();
        }

        public List<IxtelinLocalApp> GetInstallingApps()
        {
            return new List<IxtelinLocalApp>();
        }

        public List<IxtelinLocalApp> GetWaitingApps()
        {
            return new List<IxtelinLocalApp>();
        }

        #endregion

        #region Detect manager and device

        /// <summary>
        /// True when a newer detect manager was downloaded and extracted beside the app.
        /// </summary>
        public async Task<bool> GetLatestDetectManagerAsync(CancellationToken cancellationToken, bool isDMQa, bool isDMStaging)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var package = await _detectManagerDownloader.DownloadAsync(Config.DetectManagerFileName, isDMQa, isDMStaging).ConfigureAwait(false);
            if (string.IsNullOrEmpty(package))
            {
                return false;
            }
            return _detectManagerDownloader.ExtractToTargetPath(package, Config.LwiRunningAppPath);
        }

        /// <summary>
        /// Loads the detect manager library and raises IxtelinDeviceConnected for each device it
        /// reports. Its one export, DetMgrGetDevice(index, &amp;vid, &amp;pid, &amp;eid,
        /// &amp;layoutId), returns 0 past the last device.
        /// </summary>
        public Task InitDetectManager()
        {
            return Task.Run(() =>
            {
                if (!File.Exists(Config.DetectManagerCoreFile))
                {
                    _logger.LogWarning("No detect manager at " + Config.DetectManagerCoreFile);
                    return;
                }

                if (_detectManager == IntPtr.Zero)
                {
                    _detectManager = NativeLibrary.Load(Config.DetectManagerCoreFile);
                }

                foreach (var device in ReadDevices(NativeLibrary.GetExport(_detectManager, "DetMgrGetDevice")))
                {
                    _logger.LogInformation($"Device connected: {device.VID:X4}:{device.PID:X4}");
                    IxtelinDeviceConnected?.Invoke(this, device);
                }
            });
        }

        public Task<IxtelinDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken, uint vid, uint pid, uint eid, uint layoutId, bool isDeviceStaging)
        {
            return _deviceInfoDownloader.DownloadAsync(cancellationToken, vid, pid, eid, layoutId, isDeviceStaging);
        }

        private static unsafe List<IxtelinDeviceEventArgs> ReadDevices(IntPtr export)
        {
            var getDevice = (delegate* unmanaged[Cdecl]<int, uint*, uint*, uint*, uint*, int>)export;
            var devices = new List<IxtelinDeviceEventArgs>();
            uint vid, pid, eid, layoutId;
            for (var index = 0; getDevice(index, &vid, &pid, &eid, &layoutId) != 0; index++)
            {
                devices.Add(new IxtelinDeviceEventArgs(vid, pid, eid, layoutId));
            }
            return devices;
        }

        #endregion

        #region Install

        public Task InstallAsync(string appInternalName, bool isChecksumOnly = false, string epName = null, string epHash = null, bool isStaging = false)
        {
            throw new NotSupportedException();
        }

        public Task UpdateAsync(string appInternalName)
        {
            throw new NotSupportedException();
        }

        public Task RepairAsync(string appInternalName, bool isOfflineMode)
        {
            throw new NotSupportedException();
        }

        public void Uninstall(string appInternalName, bool isOfflineMode)
        {
            throw new NotSupportedException();
        }

        public void Pause(string appInternalName)
        {
            throw new NotSupportedException();
        }

        public void Resume(string appInternalName)
        {
            throw new NotSupportedException();
        }

        public void Cancel(string appInternalName)
        {
            throw new NotSupportedException();
        }

        public void Launch(string appInternalName)
        {
            throw new NotSupportedException();
        }

        public void Reboot()
        {
            throw new NotSupportedException();
        }

        #endregion

        public void Dispose()
        {
            InstalledRegistry.Dispose();
        }
    }
}
