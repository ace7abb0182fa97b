using System.Runtime.CompilerServices;
using Ixtelin.Backend.Stub;

namespace Ixtelin.Installer.Tests
{
    /// <summary>
    /// The tests' network: every request, whatever host the product names, goes to the backend
    /// stand-in. Not product code.
    /// </summary>
    internal sealed class StubHttpClientFactory : IHttpClientFactory
    {
        private readonly Uri _stub;

        public StubHttpClientFactory(string stubUrl)
        {
            _stub = new Uri(stubUrl);
        }

        public HttpClient CreateClient(string name) => new HttpClient(new RedirectHandler(_stub));

        private sealed class RedirectHandler : DelegatingHandler
        {
            private readonly Uri _stub;

            public RedirectHandler(Uri stub) : base(new HttpClientHandler())
            {
                _stub = stub;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = _stub.Scheme, Host = _stub.Host, Port = _stub.Port }.Uri;
                return base.SendAsync(request, cancellationToken);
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
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SystemRoot")))
                Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Path.GetTempPath(), "ixtelin-systemroot"));
        }

        public static string NewFolder()
        {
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
            var source = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(dataFolder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return BackendStub.StartAsync(dataFolder);
        }
    }
}
