/*
 * Gives the tests a network and a prepared hub. StubHttpClientFactory hands out clients whose
 * handler rewrites each request's scheme, host and port to the BackendStub and logs its path and
 * Range header. The handler can also wrap response bodies in SlowStream, so downloads run slowly
 * enough to pause or cancel. TestEnvironment sets SystemRoot before any test code runs, copies the
 * stub's data into a fresh folder per test, and builds InstallerHub with a pre-written
 * manifest.json cache, so no web fetch is needed.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ixtelin.Analytics;
using Ixtelin.Backend.Stub;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Core.Models.Manifest;
using Ixtelin.Installer.Hub;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixtelin.Installer.Tests
{
    /// <summary>
    /// The tests' network: every request, whatever host the product names, goes to the backend
    /// stand-in. Not product code.
    /// </summary>
    internal sealed class StubHttpClientFactory : IHttpClientFactory
    {
        /// <summary>
        /// Only the scheme, host and port of this address are used; request paths and queries are
        /// kept.
        /// </summary>
        private readonly Uri _stub;

        public StubHttpClientFactory(string stubUrl)
        {
            _stub = new Uri(stubUrl);
        }

        /// <summary>
        /// When set, a response body comes a few bytes at a time with this wait before each read,
        /// so a download can be caught halfway.
        /// </summary>
        public TimeSpan ReadDelay { get; set; }

        /// <summary>
        /// Each request's path and Range header, in order.
        /// </summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Gives each client its own handler, but all share this factory's ReadDelay and Requests.
        /// ReadDelay is read on every send, so changing it affects later requests of existing
        /// clients.
        /// </summary>
        public HttpClient CreateClient(string name) => new HttpClient(new RedirectHandler(this));

        private sealed class RedirectHandler : DelegatingHandler
        {
            private readonly StubHttpClientFactory _factory;

            /// <summary>
            /// HttpClientHandler is the inner handler that sends to the stub.
            /// </summary>
            public RedirectHandler(StubHttpClientFactory factory) : base(new HttpClientHandler())
            {
                _factory = factory;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var stub = _factory._stub;
                // UriBuilder keeps path and query, so only the origin changes.
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = stub.Scheme, Host = stub.Host, Port = stub.Port }.Uri;
                // Logs the path, a space, then the Range header. Trim drops the trailing space
                // when there is no Range, so a plain request logs as just its path.
                _factory.Requests.Enqueue($"{request.RequestUri.AbsolutePath} {request.Headers.Range}".Trim());
                var response = await base.SendAsync(request, cancellationToken);
                if (_factory.ReadDelay > TimeSpan.Zero)
                {
                    // The new StreamContent starts with no headers, so each content header such as
                    // Content-Length is copied over without validation.
                    var content = new StreamContent(new SlowStream(await response.Content.ReadAsStreamAsync(cancellationToken), _factory.ReadDelay));
                    foreach (var header in response.Content.Headers)
                        content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    response.Content = content;
                }
                return response;
            }
        }

        private sealed class SlowStream : Stream
        {
            private readonly Stream _inner;
            private readonly TimeSpan _delay;

            public SlowStream(Stream inner, TimeSpan delay)
            {
                _inner = inner;
                _delay = delay;
            }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                await Task.Delay(_delay, cancellationToken);
                // Each read returns at most 8 bytes after the delay; for example, 39 bytes arrive
                // as 8, 8, 8, 8 and 7. Cancelling during the delay throws, as Task.Delay does.
                return await _inner.ReadAsync(buffer[..Math.Min(8, buffer.Length)], cancellationToken);
            }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

            /// <summary>
            /// Blocks on the async path, so synchronous readers get the same delay and 8-byte cap.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            /// <summary>
            /// The stream only reads forward, so the length and any seek throw.
            /// </summary>
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                // Disposing the wrapper also disposes the response stream it wraps.
                if (disposing)
                    _inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }

    internal static class TestEnvironment
    {
        /// <summary>
        /// Config's static fields are built from SystemRoot, which only Windows sets.
        /// </summary>
        [ModuleInitializer]
        internal static void SetSystemRoot()
        {
            // Sets SystemRoot only when it is unset or empty, so a real Windows value is kept.
            // ModuleInitializer runs this when the test assembly loads, before test code touches
            // Config.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SystemRoot")))
                Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Path.GetTempPath(), "ixtelin-systemroot"));
        }

        public static string NewFolder()
        {
            // A hyphen-free GUID keeps every folder unique.
            var folder = Path.Combine(Path.GetTempPath(), "ixtelin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Starts the stand-in on a copy of its shipped data folder, which a test may change.
        /// </summary>
        public static Task<BackendStub> StartStubAsync(out string dataFolder)
        {
            dataFolder = NewFolder();
            // This data ships beside the test binaries; copying it lets tests delete or change
            // files without touching the shipped set.
            var source = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps the relative layout, creating subfolders as needed.
                var target = Path.Combine(dataFolder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return BackendStub.StartAsync(dataFolder);
        }
    
        /// <summary>
        /// The stand-in's catalogue, as its manifest server sends it.
        /// </summary>
        public static IxtelinServerManifestRoot ReadCatalogue(BackendStub stub, string dataFolder)
        {
            // Replaces every {base} placeholder in the release JSON with the stub's URL, so
            // catalogue links point at the running stub.
            var json = File.ReadAllText(Path.Combine(dataFolder, "releases", "5f1c9a.json")).Replace("{base}", stub.BaseUrl);
            return JsonSerializer.Deserialize<IxtelinServerManifestRoot>(json);
        }

        /// <summary>
        /// InstallerHub created as the program creates it, under root; its catalogue is cached in
        /// manifest.json, as the web fetch needs Windows.
        /// </summary>
        public static InstallerHub NewHub(BackendStub stub, string dataFolder, IHttpClientFactory factory, IxtelinAnalytics analytics, string root)
        {
            var cacheFolder = Path.Combine(root, "cache");
            Directory.CreateDirectory(cacheFolder);
            // Only the Data part of the catalogue is written, as the hub's manifest cache.
            File.WriteAllText(Path.Combine(cacheFolder, "manifest.json"), JsonSerializer.Serialize(ReadCatalogue(stub, dataFolder).Data));
            // Puts data, cache and download folders side by side under the root; root/download is
            // the folder HubInstallTests inspects.
            return new InstallerHub(NullLogger.Instance, factory, InstallerConfiguration.Load(), analytics, Path.Combine(root, "data"), cacheFolder, Path.Combine(root, "download"));
        }
    }
}
