/*
 * Runs IxtelinAnalytics against a backend stub started for each test and checks what reached the
 * stub's Received queue. The tests cover a launch event with its user and type, a diagnostics
 * report built from an exception, and the keep-alive timer. They also check how each kind of
 * failed report surfaces as its own exception, and that a failed report is swallowed when throwing
 * is not asked for. xUnit builds a new instance for each test, so each test starts with an empty
 * queue.
 */
using System.Net;
using Ixtelin.Analytics;
using Ixtelin.Backend.Stub;

namespace Ixtelin.Installer.Tests
{
    public class AnalyticsTests : IAsyncLifetime
    {
        private BackendStub _stub;
        private IxtelinAnalytics _analytics;

        public async Task InitializeAsync()
        {
            // The analytics routes read no data files, so any folder does as the data folder.
            _stub = await BackendStub.StartAsync(Path.GetTempPath());
            _analytics = new IxtelinAnalytics(_stub.BaseUrl);
        }

        public async Task DisposeAsync()
        {
            _analytics.Dispose();
            await _stub.DisposeAsync();
        }

        [Fact]
        public async Task LaunchEventReachesTheServer()
        {
            _analytics.SetUser("user-1");
            await _analytics.SendLaunchEventAsync(LaunchEventTypes.Launch);

            var record = Assert.Single(_stub.Received);
            Assert.Equal("/api/v1/events/launch", record.Path);
            Assert.Equal("user-1", (string)record.Body["user"]);
            Assert.Equal("Launch", (string)record.Body["type"]);
        }

        [Fact]
        public async Task ReportFromAnExceptionIsSentAsError()
        {
            // The one-argument overload fills type Error. It puts the message into title and
            // detail, the exception's full type name into source and an empty string into actions,
            // as the asserts below show.
            await _analytics.SendDiagnosticsReportAsync(new InvalidOperationException("broken"));

            var record = Assert.Single(_stub.Received);
            Assert.Equal("/api/v1/diagnostics", record.Path);
            Assert.Equal("Error", (string)record.Body["type"]);
            Assert.Contains("broken", (string)record.Body["title"]);
            Assert.Equal("System.InvalidOperationException", (string)record.Body["source"]);
            Assert.Contains("broken", (string)record.Body["detail"]);
            Assert.Equal("", (string)record.Body["actions"]);
        }

        [Fact]
        public async Task KeepAliveTellsWhetherAUserWasSetAndStops()
        {
            var sends = new List<bool>();
            _analytics.UserActiveSended += (s, e) => { lock (sends) sends.Add(e.HasUserSet); };
            // A 100 ms interval keeps the waits short, since WaitUntil gives up after about five
            // seconds.
            _analytics.KeepAliveInterval = TimeSpan.FromMilliseconds(100);

            _analytics.SetKeepAlive(true);
            // This first send happens before any SetUser, so its HasUserSet must be false, which
            // the test checks at the end.
            await WaitUntil(() => sends.Count >= 1);
            _analytics.SetKeepAlive(false);
            _analytics.SetUser("user-2");
            _analytics.SetKeepAlive(true);
            // After SetUser the timer is restarted, and the test waits for a send that reports
            // true.
            await WaitUntil(() => sends.Contains(true));
            _analytics.SetKeepAlive(false);

            // The first delay lets any send already in flight land. The count must then stay fixed
            // for the next 400 ms, four intervals, which proves SetKeepAlive(false) stopped the
            // timer.
            await Task.Delay(300);
            var count = _stub.Received.Count;
            await Task.Delay(400);
            Assert.Equal(count, _stub.Received.Count);
            Assert.False(sends[0]);
            // Every recorded request must be a keep-alive, so the timer sends nothing else.
            Assert.All(_stub.Received, r => Assert.Equal("/api/v1/events/keepalive", r.Path));
        }

        [Fact]
        public async Task EachClientErrorComesFromItsAnswer()
        {
            var noSource = new DiagnosticsInfo() { Title = "t" };
            // A report without Source gets 400 from the stub's diagnostics route. The exception
            // carries that status, the answer's text and the method with the URL.
            var status = await Assert.ThrowsAsync<ClientHttpStatusException>(() => _analytics.SendDiagnosticsReportAsync(noSource, DiagnosticsReportTypes.Error, true, TimeSpan.FromSeconds(5), CancellationToken.None));
            Assert.Equal(HttpStatusCode.BadRequest, status.StatusCode);
            Assert.Contains("source is required", status.Message);
            Assert.Contains("POST " + _stub.BaseUrl, status.Message);

            var noTitle = new DiagnosticsInfo() { Source = "s" };
            // With Source but no Title, the stub answers 200 with code 4001 in the body, and this
            // surfaces as ServerException instead.
            var server = await Assert.ThrowsAsync<ServerException>(() => _analytics.SendDiagnosticsReportAsync(noTitle, DiagnosticsReportTypes.Error, true, TimeSpan.FromSeconds(5), CancellationToken.None));
            Assert.Equal(4001, server.Code);

            using var unreachable = new IxtelinAnalytics(_stub.BaseUrl);
            // The client keeps the old BaseUrl. Disposing the stub and starting another one on a
            // new free port leaves that URL unreachable, and the new stub gives DisposeAsync
            // something to stop.
            await _stub.DisposeAsync();
            _stub = await BackendStub.StartAsync(Path.GetTempPath());
            var request = await Assert.ThrowsAsync<ClientRequestException>(() => unreachable.SendDiagnosticsReportAsync(new Exception("x"), DiagnosticsReportTypes.Error, true, TimeSpan.FromSeconds(5), CancellationToken.None));
            // The transport failure is kept as the inner exception.
            Assert.NotNull(request.InnerException);
        }

        [Fact]
        public async Task AFailedReportIsSwallowedUnlessAsked()
        {
            // An empty DiagnosticsInfo has no Source, so the stub refuses it with 400. With the
            // boolean false, nothing is thrown and nothing is recorded.
            await _analytics.SendDiagnosticsReportAsync(new DiagnosticsInfo(), DiagnosticsReportTypes.Error, false, TimeSpan.FromSeconds(5), CancellationToken.None);

            Assert.Empty(_stub.Received);
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            // Polls every 50 ms up to 100 times, about five seconds. The final assert makes a
            // timeout fail with the condition still false.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }
    }
}
