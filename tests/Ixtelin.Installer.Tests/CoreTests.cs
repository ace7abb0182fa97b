/*
 * Exercises the installer core against a backend stub that serves a data folder from
 * TestEnvironment. The tests cover manifest discovery and its cached fallback, ratings merged into
 * the catalogue, and image downloaders that reuse cached files. They also cover loading
 * InstallerConfiguration, the progress and exit code rules of AppInstallItem, and
 * InstalledRegistry's file and events. Requests go through StubHttpClientFactory, whose Requests
 * list lets a test prove nothing was fetched. Tests that replace the detect manager's core file
 * share one xUnit collection, so they do not run in parallel with each other. They set the file
 * aside before each test and restore it afterwards.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Ixtelin.Backend.Stub;
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Downloader;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Install;
using Ixtelin.Installer.Core.IxtelinException;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Core.Models.Manifest;
using Ixtelin.Installer.Core.Models.ServerManifest;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixtelin.Installer.Tests
{
    public class CoreTests : IAsyncLifetime
    {
        private BackendStub _stub;
        private string _dataFolder;
        private StubHttpClientFactory _factory;
        /// <summary>
        /// The downloaders and the registry write their caches and installed.json into this folder,
        /// and some tests count its files.
        /// </summary>
        private readonly string _cacheFolder = TestEnvironment.NewFolder();

        public async Task InitializeAsync()
        {
            // The data folder comes back through an out parameter, so tests can read or rewrite
            // the files the stub serves.
            _stub = await TestEnvironment.StartStubAsync(out _dataFolder);
            _factory = new StubHttpClientFactory(_stub.BaseUrl);
        }

        public async Task DisposeAsync()
        {
            await _stub.DisposeAsync();
        }

        /// <summary>
        /// A null configuration means a default InstallerConfiguration. The manifest downloader and
        /// its rating downloader share _factory, and the manifest downloader uses _cacheFolder.
        /// </summary>
        private ManifestDownloader NewManifestDownloader(InstallerConfiguration configuration = null)
        {
            var statDownloader = new IxtelinAppStatDataDownloader(_factory, NullLogger.Instance);
            return new ManifestDownloader(configuration ?? new InstallerConfiguration(), _factory, statDownloader, _cacheFolder, NullLogger.Instance);
        }

        private IxtelinServerManifestRoot ReadCatalogue() => TestEnvironment.ReadCatalogue(_stub, _dataFolder);

        [Fact]
        public async Task DiscoveryWithoutRootOrNamedEndpointFails()
        {
            // An empty DiscoveryServerRoot makes discovery throw NoDiscoveryRootException.
            var noRoot = NewManifestDownloader(new InstallerConfiguration() { DiscoveryServerRoot = string.Empty });
            await Assert.ThrowsAsync<NoDiscoveryRootException>(() => noRoot.GetManifestFromWebAsync());

            var downloader = NewManifestDownloader();
            // With a root, asking for a beta tag that has no named endpoint in the discovery
            // answer throws the same exception.
            await Assert.ThrowsAsync<NoDiscoveryRootException>(() => downloader.GetManifestFromWebAsync(isBeta: true, betaTag: "alpha"));
        }

        [Fact]
        public async Task RatingsMergeOntoTheCatalogueApps()
        {
            var catalogue = ReadCatalogue();

            // GetStatDataAsync writes the rating and rating count from the stub's answer onto the
            // matching catalogue apps in place. Apps are matched by internal name, as both checked
            // apps show.
            await NewManifestDownloader().GetStatDataAsync(catalogue);

            var synapse = catalogue.Data.IxtelinServerApps.Find(x => x.AppInternalName == "emily3");
            Assert.Equal(4.5, synapse.AppRating);
            Assert.Equal(1200, synapse.AppRatingCount);
            Assert.Equal(4.1, catalogue.Data.IxtelinServerApps.Find(x => x.AppInternalName == "chroma").AppRating);
        }

        [Fact]
        public async Task TheCachedManifestIsServedOfflineOrWhenTheServerFailsAndNoCacheFails()
        {
            var noRoot = new InstallerConfiguration() { DiscoveryServerRoot = string.Empty };
            // Offline mode with nothing cached fails, and so does online mode with no discovery
            // root. Both failures come wrapped in AggregateException, and the online one holds
            // NoDiscoveryRootException first.
            await Assert.ThrowsAsync<AggregateException>(() => NewManifestDownloader().GetManifestAsync(isOfflineMode: true));
            var failed = await Assert.ThrowsAsync<AggregateException>(() => NewManifestDownloader(noRoot).GetManifestAsync());
            Assert.IsType<NoDiscoveryRootException>(failed.InnerExceptions[0]);

            // Writing the catalogue's data as manifest.json in the cache folder gives the
            // downloader a cached manifest.
            File.WriteAllText(Path.Combine(_cacheFolder, "manifest.json"), JsonSerializer.Serialize(ReadCatalogue().Data));
            // Once the cache exists, the online path that fails on discovery falls back to it and
            // yields both apps.
            Assert.Equal(2, (await NewManifestDownloader(noRoot).GetServerAppsAsync()).Count);
            // Offline mode now succeeds from the same cache and keeps the catalogue's app order.
            var apps = await NewManifestDownloader().GetServerAppsAsync(isOfflineMode: true);

            Assert.Equal(new[] { "emily3", "chroma" }, apps.Select(x => x.AppInternalName));
            Assert.Equal("Ixtelin Synapse", apps[0].Metadata.AppPublicName);
            Assert.Equal(IxtelinAppLocalTag.New, apps[0].Metadata.AppTag.TagCode);
            // Exit code 1618 maps to NetworkNotReachable through the module's ErrorMapping, which
            // survives the trip through the cached JSON.
            Assert.Equal(InstallerErrorCodes.NetworkNotReachable, apps[0].Modules[0].ErrorMapping["1618"].GetLwiErrorCode());
        }

        [Fact]
        public async Task ImageDownloadersReuseTheCacheAndFailEmpty()
        {
            var logo = new IxtelinAppLogoDownloader(_factory, NullLogger.Instance, _cacheFolder);
            var media = new IxtelinAppImageCacheDownloader(_factory, NullLogger.Instance, _cacheFolder);
            // Logos are cached under the app name, and media under the app name joined to the
            // URL's file name. For example, emily3 with emily3_media1.png becomes
            // emily3_emily3_media1.png.
            var imageRoot = _stub.BaseUrl + "/files/images/";
            var logoPath = Path.Combine(_cacheFolder, "emily3.png");
            var mediaPath = Path.Combine(_cacheFolder, "emily3_emily3_media1.png");
            // The cached files are laid down first. A download would either show up in the
            // factory's requests or overwrite the cached content.
            File.WriteAllText(logoPath, "cached");
            File.WriteAllText(mediaPath, "cached");

            Assert.Equal(logoPath, await logo.DownloadAsync(imageRoot + "emily3_icon.png", "emily3"));
            Assert.Equal(mediaPath, await media.DownloadAsync(imageRoot + "emily3_media1.png", "emily3"));
            // No request was made, so both downloaders returned the cached paths without fetching.
            Assert.Empty(_factory.Requests);
            Assert.Equal("cached", File.ReadAllText(logoPath));

            // A missing remote image and an empty URL each give an empty string and leave no file,
            // so the folder still holds only the two cached images.
            Assert.Equal(string.Empty, await logo.DownloadAsync(imageRoot + "none.png", "chroma"));
            Assert.Equal(string.Empty, await media.DownloadAsync(string.Empty, "chroma"));
            Assert.Equal(2, Directory.GetFiles(_cacheFolder).Length);
        }

        [Fact]
        public void InstallerConfigurationIsReadFromTheFirstFileElseTheProductRoots()
        {
            var file = Path.Combine(_cacheFolder, "InstallerConfiguration.xml");
            File.WriteAllText(file, "<InstallerConfiguration><DiscoveryServerRoot>http://127.0.0.1:5080/</DiscoveryServerRoot><DiscoveryEndpointName>prod</DiscoveryEndpointName></InstallerConfiguration>");

            // Load tries the files in order: the missing first file is skipped, and the second
            // file's values are read.
            var configuration = InstallerConfiguration.Load(Path.Combine(_cacheFolder, "missing.xml"), file);
            Assert.Equal("http://127.0.0.1:5080/", configuration.DiscoveryServerRoot);
            Assert.Equal("prod", configuration.DiscoveryEndpointName);
            // A setting that the file leaves out keeps its product default, here
            // ManifestServerRoot.
            Assert.Equal(Config.ManifestServerRootProduct, configuration.ManifestServerRoot);

            // With no readable file at all, the product discovery root is used.
            Assert.Equal(Config.EndpointDiscoveryServerRootProduct, InstallerConfiguration.Load(Path.Combine(_cacheFolder, "missing.xml")).DiscoveryServerRoot);
        }

        [Fact]
        public void InstallItemAveragesModuleProgressAndMapsExitCodes()
        {
            var serverApp = ReadCatalogue().Data.IxtelinServerApps[0];
            var localApp = serverApp.CreateLocalApp();
            localApp.Modules = Enumerable.Range(0, 4).Select(i => new IxtelinLocalAppModule() { ModuleInternalName = "m" + i }).ToList();
            // Progress values of 1, 0.5, 0 and 0 average to 1.5 / 4 = 0.375. The total bytes of
            // 100 each sum to 400, and the downloaded bytes of 0, 25, 50 and 75 sum to 150.
            var progress = new[] { 1.0, 0.5, 0, 0 };
            for (var i = 0; i < 4; i++)
            {
                localApp.Modules[i].InstallProgress = new InstallProgress() { InstallProgressPercentage = progress[i], TotalDownloadBytes = 100, DownloadedBytes = 25 * i };
            }
            using var item = new AppInstallItem(serverApp, localApp, InstallOverrideTypes.Install);

            item.CalculateTotalInstallProgress();

            Assert.Equal(0.375, localApp.InstallProgress.InstallProgressPercentage);
            Assert.Equal(400, localApp.InstallProgress.TotalDownloadBytes);
            Assert.Equal(150, localApp.InstallProgress.DownloadedBytes);

            // Only one module install item exists, even though the local app was given four
            // modules.
            var module = item.AppModuleInstallItems.Single();
            Assert.Equal("Ixtelin_Synapse_4.1.0.exe", module.GetInstallerFileName());
            // Codes found in the module's ErrorMapping are mapped, and 3010 gives Reboot. An
            // unmapped 1603 is cast straight into InstallerErrorCodes and counts as unknown.
            Assert.Equal(InstallerErrorCodes.NetworkNotReachable, module.ParseInstallerErrorCode(1618));
            Assert.Equal((InstallerErrorCodes)1603, module.ParseInstallerErrorCode(1603));
            Assert.Equal(InstallerErrorCodes.Reboot, module.ParseInstallerErrorCode(3010));
            Assert.True(module.ParseInstallerErrorCode(1603).IsUnknown());
            Assert.False(InstallerErrorCodes.Reboot.IsUnknown());

            // CT is read before Dispose and again after it. After Dispose, the token it returns
            // cannot be cancelled.
            _ = item.CT;
            item.Dispose();
            Assert.False(item.CT.CanBeCanceled);
        }

        [Fact]
        public void RegistryAddsUpdatesAndRemovesWithEventsAndFile()
        {
            var events = new List<string>();
            using var registry = new InstalledRegistry(_cacheFolder, NullLogger.Instance);
            registry.InstalledAppAdded += (s, e) => events.Add("added " + e.App.InternalName);
            registry.InstalledAppUpdated += (s, e) => events.Add("updated " + e.App.Version);
            registry.InstalledAppRemoved += (s, e) => events.Add("removed " + e.App.InternalName);
            var serverApp = ReadCatalogue().Data.IxtelinServerApps[0];
            serverApp.Metadata.AppIconUrl = "images/emily3_icon.png";
            var app = serverApp.CreateLocalApp();
            var file = Path.Combine(_cacheFolder, "installed.json");

            // Adding writes installed.json at once, and GetApp finds the app under a name in
            // another case.
            registry.AddOrUpdateApp(app);
            Assert.Contains("Ixtelin Synapse", File.ReadAllText(file));
            Assert.Equal(new Version(4, 1, 0), registry.GetApp("EMILY3").Version);

            app.Modules[0].ModuleVersion = new Version(4, 2);
            // Emptying the file between steps loses nothing: the update and the lookups after it
            // still find the app and its module.
            File.WriteAllText(file, string.Empty);
            registry.AddOrUpdateApp(app);
            Assert.Equal(new Version(4, 2), registry.GetModule("Ixtelin Synapse").ModuleVersion);

            registry.RemoveApp("emily3");
            Assert.Empty(registry.GetApps());
            Assert.Empty(registry.GetModules());
            Assert.DoesNotContain("emily3", File.ReadAllText(file));
            // One event fires per change, in order. The app's Version follows its module's, so the
            // update event shows 4.2.
            Assert.Equal(new[] { "added emily3", "updated 4.2", "removed emily3" }, events);
        }
    }

    /// <summary>
    /// The detect manager's core file lies beside the test host (there the stand-in detect
    /// manager), so the tests that replace it run one at a time and put it back.
    /// </summary>
    [CollectionDefinition("DetectManager")]
    public class DetectManagerCollection
    {
        public static void SetAsideCoreFile()
        {
            // Any earlier .aside copy is overwritten, and nothing happens when there is no core
            // file.
            if (File.Exists(Config.DetectManagerCoreFile))
                File.Move(Config.DetectManagerCoreFile, Config.DetectManagerCoreFile + ".aside", true);
        }

        public static void RestoreCoreFile()
        {
            // Whatever a test left at the core path is deleted first, and then the set-aside file,
            // if any, is moved back.
            File.Delete(Config.DetectManagerCoreFile);
            if (File.Exists(Config.DetectManagerCoreFile + ".aside"))
                File.Move(Config.DetectManagerCoreFile + ".aside", Config.DetectManagerCoreFile, true);
        }
    }

    [Collection("DetectManager")]
    public class DetectManagerDownloaderTests : IAsyncLifetime
    {
        private BackendStub _stub;
        private string _dataFolder;
        private readonly string _cacheFolder = TestEnvironment.NewFolder();

        public async Task InitializeAsync()
        {
            _stub = await TestEnvironment.StartStubAsync(out _dataFolder);
            // Each test starts with no core file in place.
            DetectManagerCollection.SetAsideCoreFile();
        }

        public async Task DisposeAsync()
        {
            DetectManagerCollection.RestoreCoreFile();
            await _stub.DisposeAsync();
        }

        [Fact]
        public async Task TheSameVersionIsNotDownloadedAgain()
        {
            var downloader = new IxtelinDetectManagerDownloader(new StubHttpClientFactory(_stub.BaseUrl), NullLogger.Instance, _cacheFolder);
            // The test assembly is copied in as the core file, which gives it a real file version
            // to compare against.
            File.Copy(typeof(DetectManagerDownloaderTests).Assembly.Location, Config.DetectManagerCoreFile, true);
            var installedVersion = FileVersionInfo.GetVersionInfo(Config.DetectManagerCoreFile).FileVersion;

            // The manifest names the installed version with an empty download URL. Equal versions
            // give an empty string, so nothing is downloaded.
            File.WriteAllText(Path.Combine(_dataFolder, "lwi", "manifest.json"), $"{{ \"version\": \"{installedVersion}\", \"download_url\": \"\", \"file_name\": \"latestDM.zip\" }}");
            Assert.Equal(string.Empty, await downloader.DownloadAsync(Config.DetectManagerFileName));
        }

        [Fact]
        public void AnExtractedPackageKeepsItsFoldersAndIsReleased()
        {
            var downloader = new IxtelinDetectManagerDownloader(new StubHttpClientFactory(_stub.BaseUrl), NullLogger.Instance, _cacheFolder);
            var package = Path.Combine(_cacheFolder, "package.zip");
            var target = Path.Combine(_cacheFolder, "target");
            using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                // The zip holds an explicit folder entry as well as a file inside that folder.
                archive.CreateEntry("plugins/");
                using var writer = new StreamWriter(archive.CreateEntry("plugins/device.txt").Open());
                writer.Write("device");
            }

            Assert.True(downloader.ExtractToTargetPath(package, target));
            Assert.Equal("device", File.ReadAllText(Path.Combine(target, "plugins", "device.txt")));
            // Opening the package with FileShare.None succeeds only if ExtractToTargetPath
            // released its handle on the zip.
            new FileStream(package, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
