/*
 * Drives InstallerHub through install, update, repair, pause and resume, cancel and uninstall
 * against a BackendStub. It records every status change per app and turns hub events into
 * awaitable signals. InitializeAsync loads the catalogue before attaching handlers, so any events
 * that call raises are not recorded. Status handlers complete a per-app TaskCompletionSource on a
 * download or install failure, and the removal handler does the same when an app leaves the
 * installing list. The helpers then await those signals with a 20-second limit. Installers cannot
 * run here, so a finished download ends in InstallFailed, not success.
 */
using Ixtelin.Analytics;
using Ixtelin.Backend.Stub;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;

namespace Ixtelin.Installer.Tests
{
    /// <summary>
    /// Install passes through InstallerHub as the program creates it. Installers cannot run here,
    /// so each pass ends install-failed after the download, and stays listed.
    /// </summary>
    public class HubInstallTests : IAsyncLifetime
    {
        /// <summary>
        /// These are created fresh in InitializeAsync for every test, because xUnit builds a new
        /// instance of the class per test, and they are released in DisposeAsync.
        /// </summary>
        private BackendStub _stub;
        private string _dataFolder;
        private StubHttpClientFactory _factory;
        private IxtelinAnalytics _analytics;
        private InstallerHub _hub;
        /// <summary>
        /// Each instance gets its own temporary root, so download and cache folders never collide
        /// between tests.
        /// </summary>
        private readonly string _root = TestEnvironment.NewFolder();
        /// <summary>
        /// Holds every AppInstallStatusChanged event in arrival order, as app name and status. It
        /// is locked on every access because handlers and test code use it concurrently.
        /// </summary>
        private readonly List<(string App, InstallStatus Status)> _statuses = new List<(string, InstallStatus)>();
        /// <summary>
        /// Holds one completion source per app, completed on InstallingAppRemoved. Either the
        /// handler or the waiting test may create it first, so a removal that happens before the
        /// test starts waiting is not lost.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<IxtelinLocalApp>> _removed = new Dictionary<string, TaskCompletionSource<IxtelinLocalApp>>();
        /// <summary>
        /// Works the same way for a DownloadFailed or InstallFailed status. TrySetResult keeps only
        /// the first failure per app, so a later failure of the same app finds the signal already
        /// completed.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<IxtelinLocalApp>> _failed = new Dictionary<string, TaskCompletionSource<IxtelinLocalApp>>();

        /// <summary>
        /// Matches the download folder that TestEnvironment.NewHub passes to InstallerHub.
        /// </summary>
        private string DownloadFolder => Path.Combine(_root, "download");

        public async Task InitializeAsync()
        {
            _stub = await TestEnvironment.StartStubAsync(out _dataFolder);
            _factory = new StubHttpClientFactory(_stub.BaseUrl);
            _analytics = new IxtelinAnalytics(_stub.BaseUrl);
            _hub = TestEnvironment.NewHub(_stub, _dataFolder, _factory, _analytics, _root);
            // Loads the server catalogue before the handlers below are attached.
            await _hub.GetServerAppsAsync(new StartupOption(), true);

            _hub.AppInstallStatusChanged += (s, e) =>
            {
                lock (_statuses) _statuses.Add((e.App.InternalName, e.App.InstallStatus));
                // Both failure kinds complete the same signal, so FailedAsync resolves whether the
                // pass stopped at the download or at the installer.
                if (e.App.InstallStatus.IsDownloadFailed() || e.App.InstallStatus.IsInstallFailed())
                    Signal(_failed, e.App.InternalName).TrySetResult(e.App);
            };
            _hub.InstallingAppRemoved += (s, e) => Signal(_removed, e.App.InternalName).TrySetResult(e.App);
        }

        public async Task DisposeAsync()
        {
            // The hub goes first, then analytics, then the stub both of them talk to, so nothing
            // still sends requests once the stub stops.
            _hub.Dispose();
            _analytics.Dispose();
            await _stub.DisposeAsync();
        }

        /// <summary>
        /// Returns the completion source for the app, creating it if absent.
        /// RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside the
        /// hub's event handler.
        /// </summary>
        private static TaskCompletionSource<IxtelinLocalApp> Signal(Dictionary<string, TaskCompletionSource<IxtelinLocalApp>> signals, string app)
        {
            lock (signals)
            {
                if (!signals.TryGetValue(app, out var signal))
                    signals[app] = signal = new TaskCompletionSource<IxtelinLocalApp>(TaskCreationOptions.RunContinuationsAsynchronously);
                return signal;
            }
        }

        /// <summary>
        /// Throws TimeoutException after 20 seconds if the app is never removed, so a stalled hub
        /// fails the test instead of hanging it.
        /// </summary>
        private Task<IxtelinLocalApp> RemovedAsync(string app) => Signal(_removed, app).Task.WaitAsync(TimeSpan.FromSeconds(20));

        /// <summary>
        /// Uses the same 20-second limit, waiting for the app's first failure status.
        /// </summary>
        private Task<IxtelinLocalApp> FailedAsync(string app) => Signal(_failed, app).Task.WaitAsync(TimeSpan.FromSeconds(20));

        /// <summary>
        /// Takes a copy under the lock, so the caller can assert on it while events keep arriving.
        /// </summary>
        private List<InstallStatus> StatusesOf(string app)
        {
            lock (_statuses)
                return _statuses.Where(x => x.App == app).Select(x => x.Status).ToList();
        }

        /// <summary>
        /// Returns null when the app is not in the installing list, which is why callers read its
        /// status through ?.
        /// </summary>
        private IxtelinLocalApp Installing(string app) => _hub.GetInstallingApps().Find(x => x.InternalName == app);

        /// <summary>
        /// Polls up to 200 times at 25 ms, about 5 seconds, then asserts once more so a condition
        /// that never held fails the test.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
                await Task.Delay(25);
            Assert.True(condition());
        }

        /// <summary>
        /// Points at installer files served by the stub inside its copied data folder; tests
        /// compare against them or delete them.
        /// </summary>
        private string Source(string file) => Path.Combine(_dataFolder, "files", "installers", file);

        [Fact]
        public async Task AnInstallIsDownloadedWithProgressThenFailsWhereTheInstallerCannotRun()
        {
            // Plants a file named for an older version; the last assert checks that the hub
            // deleted it after downloading 4.1.0.
            Directory.CreateDirectory(DownloadFolder);
            File.WriteAllText(Path.Combine(DownloadFolder, "Ixtelin_Synapse_4.0.0.exe"), "older");
            var progress = new List<long>();
            // The lock guards the list against handlers running concurrently.
            _hub.AppInstallProgressChanged += (s, e) => { lock (progress) progress.Add(e.App.InstallProgress.DownloadedBytes); };
            var added = new List<string>();
            _hub.InstallingAppAdded += (s, e) => added.Add(e.App.InternalName);

            // Awaiting InstallAsync does not wait for the whole pass; FailedAsync below does that.
            await _hub.InstallAsync("emily3");
            var app = await FailedAsync("emily3");

            Assert.Equal(new[] { "emily3" }, added);
            // The full pass runs queued, prepared and downloaded, then the installer step fails
            // because it cannot run here.
            Assert.Equal(new[] { InstallStatus.Queued, InstallStatus.Preparing, InstallStatus.Downloading, InstallStatus.InstallPreparing, InstallStatus.Installing, InstallStatus.InstallFailed }, StatusesOf("emily3"));
            Assert.Equal(InstallerErrorCodes.UnknownError, app.InstallerErrorCode);
            // 39 is the expected byte count of the Synapse 4.1.0 installer, and at least one
            // progress event must report all of it.
            Assert.Contains(39L, progress);
            Assert.Equal(39, app.InstallProgress.TotalDownloadBytes);
            // The downloaded file must match the source byte for byte.
            Assert.Equal(File.ReadAllBytes(Source("Ixtelin_Synapse_4.1.0.exe")), File.ReadAllBytes(Path.Combine(DownloadFolder, "Ixtelin_Synapse_4.1.0.exe")));
            Assert.False(File.Exists(Path.Combine(DownloadFolder, "Ixtelin_Synapse_4.0.0.exe")));
        }

        [Fact]
        public async Task ASecondAppWaitsBehindTheFirst()
        {
            // With at most 8 bytes per read, a 39-byte file takes five reads, about 250 ms at 50
            // ms each, long enough to catch chroma still waiting.
            _factory.ReadDelay = TimeSpan.FromMilliseconds(50);

            await _hub.InstallAsync("emily3");
            // The second request is an update, which is why its waiting status is
            // WaitingForUpdating.
            await _hub.UpdateAsync("chroma");
            await WaitUntil(() => Installing("emily3")?.InstallStatus == InstallStatus.Downloading);

            // Both apps are listed as installing in request order, but only chroma appears in the
            // waiting list.
            Assert.Equal(new[] { "emily3", "chroma" }, _hub.GetInstallingApps().Select(x => x.InternalName));
            Assert.Equal(new[] { "chroma" }, _hub.GetWaitingApps().Select(x => x.InternalName));
            Assert.Equal(InstallStatus.WaitingForUpdating, Installing("chroma").InstallStatus);
            await FailedAsync("emily3");
            Assert.Equal(InstallStatus.InstallFailed, (await FailedAsync("chroma")).InstallStatus);
            // chroma only reaches Preparing after emily3 has failed, which shows the apps run one
            // at a time.
            lock (_statuses)
                Assert.True(_statuses.IndexOf(("emily3", InstallStatus.InstallFailed)) < _statuses.IndexOf(("chroma", InstallStatus.Preparing)));
        }

        [Fact]
        public async Task APausedDownloadResumesWhereItStopped()
        {
            // At 80 ms per 8-byte read, the 39-byte file takes five reads, about 400 ms, leaving
            // time to pause after the first bytes.
            _factory.ReadDelay = TimeSpan.FromMilliseconds(80);
            // Bytes received so far sit under the final name plus a .download suffix until the
            // download completes.
            var partial = Path.Combine(DownloadFolder, "Ixtelin_Synapse_4.1.0.exe.download");

            await _hub.InstallAsync("emily3");
            await WaitUntil(() => Installing("emily3")?.InstallProgress.DownloadedBytes > 0);
            _hub.Pause("emily3");
            Assert.Equal(InstallStatus.DownloadPaused, Installing("emily3").InstallStatus);
            // Waits longer than several reads, then reads the length twice to show the file does
            // not grow while paused.
            await Task.Delay(300);
            var kept = new FileInfo(partial).Length;
            // At least one byte must be kept, and fewer than the full 39.
            Assert.InRange(kept, 1, 38);
            Assert.Equal(kept, new FileInfo(partial).Length);

            _hub.Resume("emily3");
            await FailedAsync("emily3");

            // The resumed request must carry a Range starting at the kept length. For example,
            // after two 8-byte reads the log holds "…4.1.0.exe bytes=16-".
            Assert.Contains($"/files/installers/Ixtelin_Synapse_4.1.0.exe bytes={kept}-", _factory.Requests);
            Assert.Equal(File.ReadAllBytes(Source("Ixtelin_Synapse_4.1.0.exe")), File.ReadAllBytes(Path.Combine(DownloadFolder, "Ixtelin_Synapse_4.1.0.exe")));
            Assert.Contains(InstallStatus.Resuming, StatusesOf("emily3"));
        }

        [Fact]
        public async Task CancelTakesAppsOutOfTheQueue()
        {
            // Slow reads keep emily3 downloading while chroma is still queued behind it.
            _factory.ReadDelay = TimeSpan.FromMilliseconds(80);

            await _hub.InstallAsync("emily3");
            await _hub.InstallAsync("chroma");
            await WaitUntil(() => Installing("emily3")?.InstallStatus == InstallStatus.Downloading);
            // Cancelling a queued app removes it with its status reset to None.
            _hub.Cancel("chroma");
            Assert.Equal(InstallStatus.None, (await RemovedAsync("chroma")).InstallStatus);
            // Cancelling the active download passes through Cancelling and must leave no finished
            // installer file.
            _hub.Cancel("emily3");

            Assert.Equal(InstallStatus.None, (await RemovedAsync("emily3")).InstallStatus);
            Assert.Contains(InstallStatus.Cancelling, StatusesOf("emily3"));
            Assert.False(File.Exists(Path.Combine(DownloadFolder, "Ixtelin_Synapse_4.1.0.exe")));
            Assert.Empty(_hub.GetInstallingApps());
        }

        [Fact]
        public async Task ACachedInstallerIsUsedWithoutDownload()
        {
            Directory.CreateDirectory(DownloadFolder);
            // Places the exact chroma installer in the download folder before the repair.
            File.Copy(Source("Ixtelin_Chroma_3.2.0.exe"), Path.Combine(DownloadFolder, "Ixtelin_Chroma_3.2.0.exe"));

            await _hub.RepairAsync("chroma", true);
            var app = await FailedAsync("chroma");

            // No installer request reaches the stub, so the cached copy was used, and its 38 bytes
            // still count as downloaded.
            Assert.DoesNotContain(_factory.Requests, r => r.StartsWith("/files/installers"));
            Assert.Equal(38, app.InstallProgress.DownloadedBytes);
            Assert.Contains(InstallStatus.Installing, StatusesOf("chroma"));
        }

        [Fact]
        public async Task AFailedDownloadStaysListedUntilQueuedAgainOrCancelled()
        {
            // With the source deleted, the stub cannot serve the Synapse installer, so emily3
            // fails with the CDN not-found code.
            File.Delete(Source("Ixtelin_Synapse_4.1.0.exe"));

            await _hub.InstallAsync("emily3");
            var missing = await FailedAsync("emily3");
            // A checksum-only pass with no chroma installer in the download folder ends in
            // DownloadFailed with ChecksumFailedException.
            await _hub.InstallAsync("chroma", isChecksumOnly: true);
            var notCached = await FailedAsync("chroma");

            // Both failed apps stay in the installing list as the same objects that the failure
            // events carried.
            Assert.Equal(new[] { missing, notCached }, _hub.GetInstallingApps());
            Assert.Equal(new[] { InstallStatus.Queued, InstallStatus.Preparing, InstallStatus.Downloading, InstallStatus.DownloadFailed }, StatusesOf("emily3"));
            Assert.Equal(InstallStatus.DownloadFailed, missing.InstallStatus);
            Assert.Equal(InstallerErrorCodes.FileNotFoundError_CDN, missing.InstallerErrorCode);
            Assert.Equal(InstallStatus.DownloadFailed, notCached.InstallStatus);
            Assert.Equal(InstallerErrorCodes.ChecksumFailedException, notCached.InstallerErrorCode);
            // Neither failure leaves any file in the download folder.
            Assert.Empty(Directory.GetFiles(DownloadFolder));

            // Queuing emily3 again fails again; counting two DownloadFailed statuses confirms the
            // new pass ran.
            await _hub.InstallAsync("emily3");
            await WaitUntil(() => StatusesOf("emily3").Count(x => x == InstallStatus.DownloadFailed) == 2);
            // The re-queued app now comes after chroma and is a new object, not the one from the
            // first failure.
            Assert.Equal(new[] { "chroma", "emily3" }, _hub.GetInstallingApps().Select(x => x.InternalName));
            Assert.NotSame(missing, Installing("emily3"));

            _hub.Cancel("chroma");
            // Cancelling a failed app removes the same instance and resets its status to None.
            Assert.Same(notCached, await RemovedAsync("chroma"));
            Assert.Equal(InstallStatus.None, notCached.InstallStatus);
            Assert.Equal(new[] { "emily3" }, _hub.GetInstallingApps().Select(x => x.InternalName));
        }

        [Fact]
        public async Task UninstallRunsTheUninstallerAndLeavesTheRegistry()
        {
            // /bin/true exits at once with success, so the uninstall path can complete where real
            // uninstallers cannot run.
            var module = new IxtelinLocalAppModule() { ModuleInternalName = "Ixtelin Chroma", IsPrimary = true, UninstallerPath = "/bin/true", UninstallerArgs = "/S" };
            // Registers chroma as installed directly in the registry, without a scan.
            _hub.InstalledRegistry.AddOrUpdateApp(new IxtelinLocalApp() { InternalName = "chroma", Modules = { module } });
            var uninstalled = new TaskCompletionSource<AppUninstalledArgs>();
            _hub.AppUninstalled += (s, e) => uninstalled.TrySetResult(e);

            _hub.Uninstall("chroma", false);
            var args = await uninstalled.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // The uninstalled app also leaves the installing list; the test waits for that before
            // asserting.
            await RemovedAsync("chroma");

            Assert.Equal(InstallerErrorCodes.None, args.App.InstallerErrorCode);
            // An uninstall starts at WaitingForUninstalling, has no Queued step, and ends at 100%
            // progress with the app gone from the installed list.
            Assert.Equal(new[] { InstallStatus.WaitingForUninstalling, InstallStatus.Uninstalling, InstallStatus.UninstallSuccessful }, StatusesOf("chroma"));
            Assert.Equal(1.0, args.App.InstallProgress.UninstallProgressPercentage);
            Assert.Empty(_hub.GetInstalledApps());
        }
    }
}
