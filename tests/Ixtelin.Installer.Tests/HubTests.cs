/*
 * Checks InstallerHub features that need no installer download. These are catalogue loading with
 * cached images and name maps, registry scanning, promotions, and fetching and running the
 * DetectManager. Each test builds a fresh hub on its own BackendStub and temporary root, then
 * disposes hub, analytics and stub in that order. The class belongs to the DetectManager
 * collection, so xUnit does not run it in parallel with other classes in that collection.
 */
using Ixtelin.Analytics;
using Ixtelin.Backend.Stub;
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;

namespace Ixtelin.Installer.Tests
{
    /// <summary>
    /// InstallerHub created as the program creates it; only the HTTP handler sends the product's
    /// hosts to the backend stand-in.
    /// </summary>
    [Collection("DetectManager")]
    public class HubTests : IAsyncLifetime
    {
        private BackendStub _stub;
        private string _dataFolder;
        private IxtelinAnalytics _analytics;
        private InstallerHub _hub;
        private readonly string _root = TestEnvironment.NewFolder();

        public async Task InitializeAsync()
        {
            _stub = await TestEnvironment.StartStubAsync(out _dataFolder);
            _analytics = new IxtelinAnalytics(_stub.BaseUrl);
            _hub = TestEnvironment.NewHub(_stub, _dataFolder, new StubHttpClientFactory(_stub.BaseUrl), _analytics, _root);
        }

        public async Task DisposeAsync()
        {
            _hub.Dispose();
            _analytics.Dispose();
            await _stub.DisposeAsync();
        }

        [Fact]
        public async Task CatalogueAppsComeWithCachedImagesInstalledCopiesAndNames()
        {
            // Registers an installed chroma under its own public name before the catalogue loads,
            // so the catalogue entry links to it.
            var installed = new IxtelinLocalApp() { InternalName = "chroma", PublicName = "Chroma (installed)" };
            _hub.InstalledRegistry.AddOrUpdateApp(installed);

            var apps = await _hub.GetServerAppsAsync(new StartupOption(), true);

            var synapse = apps.Single(x => x.AppInternalName == "emily3");
            // Every image the catalogue names is downloaded to a local file, and the two toast
            // icons must land in different files.
            Assert.True(File.Exists(synapse.Metadata.AppLogoLocalPath));
            Assert.True(File.Exists(synapse.Metadata.AppToastIcon.DefaultIconLocalPath));
            Assert.True(File.Exists(synapse.Metadata.AppToastIcon.UninstalledIconLocalPath));
            Assert.NotEqual(synapse.Metadata.AppToastIcon.DefaultIconLocalPath, synapse.Metadata.AppToastIcon.UninstalledIconLocalPath);
            Assert.True(File.Exists(synapse.Metadata.AppUSP[0].USPIconLinkCache));
            Assert.True(File.Exists(synapse.Metadata.AppMedia[0].AppMediaLocalPath));
            // CreateLocalApp carries the cached logo path onto the new local app.
            Assert.Equal(synapse.Metadata.AppLogoLocalPath, synapse.CreateLocalApp().IconLocalPath);
            // emily3 is not in the registry, so no local app is linked to it.
            Assert.Null(synapse.LocalApp);
            Assert.Equal("Chroma (installed)", apps.Single(x => x.AppInternalName == "chroma").LocalApp.PublicName);
            // The public name map is filled from the catalogue, while the local map takes the
            // registry's public name for installed apps.
            Assert.Equal("Ixtelin Synapse", IxtelinAppNamesMapping.InternalToPublicMapping["emily3"]);
            Assert.Equal("Chroma (installed)", IxtelinAppNamesMapping.InternalToPublicMappingLocal["chroma"]);
            Assert.Equal("Ixtelin Chroma", _hub.GetChromaAppPublicName());
        }

        [Fact]
        public async Task ScanRemovesRegistryAppsThatNoLongerScan()
        {
            var removed = new List<string>();
            var added = new List<string>();
            _hub.InstalledAppAdded += (s, e) => added.Add(e.App.InternalName);
            _hub.InstalledAppRemoved += (s, e) => removed.Add(e.App.InternalName);
            // The entry points at a version registry key that ScanAsync does not detect, so the
            // scan reports the app added and then removed.
            _hub.InstalledRegistry.AddOrUpdateApp(new IxtelinLocalApp() { InternalName = "chroma", Modules = { new IxtelinLocalAppModule() { ModuleInternalName = "Ixtelin Chroma", IsPrimary = true, VersionRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtelin\Chroma" } } });
            Assert.Single(_hub.GetInstalledApps());

            await _hub.ScanAsync(true, "en-US", CancellationToken.None);

            Assert.Equal(new[] { "chroma" }, added);
            Assert.Equal(new[] { "chroma" }, removed);
            Assert.Empty(_hub.GetInstalledApps());
        }

        [Fact]
        public async Task PromotionsAreKeyedByPriorityWithImagesCached()
        {
            // Promotions come back keyed by priority; the single one for EMILY3 has key 1, points
            // to chroma, and has all three images cached.
            var promotions = await _hub.GetPromoteApps("EMILY3", true, false);

            var promotion = Assert.Single(promotions);
            Assert.Equal(1, promotion.Key);
            Assert.Equal("chroma", promotion.Value.AppInternalName);
            Assert.True(File.Exists(promotion.Value.PromotionCardBgLocalPath));
            Assert.True(File.Exists(promotion.Value.PromotionCardLogoLocalPath));
            Assert.True(File.Exists(promotion.Value.PromotionPopupImageLocalPath));
            // chroma itself has no promotions.
            Assert.Empty(await _hub.GetPromoteApps("chroma", true, false));
        }

        [Fact]
        public async Task TheLatestDetectManagerIsExtractedBesideTheApp()
        {
            // Moves the core DetectManager file aside and restores it in finally, even if an
            // assertion fails, so other tests in the collection still find it.
            DetectManagerCollection.SetAsideCoreFile();
            try
            {
                // The call must return true and leave DetectManager.txt in
                // Config.LwiRunningAppPath.
                Assert.True(await _hub.GetLatestDetectManagerAsync(CancellationToken.None, false, false));
                Assert.True(File.Exists(Path.Combine(Config.LwiRunningAppPath, "DetectManager.txt")));
            }
            finally
            {
                DetectManagerCollection.RestoreCoreFile();
            }
        }

        [Fact]
        public async Task TheDetectManagerReportsEachListedDevice()
        {
            var devices = new List<IxtelinDeviceEventArgs>();
            // InitDetectManager raises IxtelinDeviceConnected per device; exactly one device, with
            // the IDs the stub lists, is expected.
            _hub.IxtelinDeviceConnected += (s, e) => devices.Add(e);

            await _hub.InitDetectManager();

            var device = Assert.Single(devices);
            Assert.Equal(0x1532u, device.VID);
            Assert.Equal(133u, device.PID);
            Assert.Equal(0u, device.EID);
            Assert.Equal(0u, device.LayoutId);
        }
    }
}
