/*
 * Posts JSON bodies built from anonymous objects to fixed paths under one server root, through a
 * single HttpRequester. Launch events and diagnostics reports are one-off posts, while keep-alive
 * is a background loop that SetKeepAlive starts and stops and that raises UserActiveSended after
 * each completed send. _lock guards the loop's token source and the disposed flag. The user from
 * SetUser is read into each body at send time.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtelin.Analytics
{
    public class UserActiveSendedArgs : EventArgs
    {
        public UserActiveSendedArgs(bool hasUserSet)
        {
            HasUserSet = hasUserSet;
        }

        /// <summary>
        /// Is set user before send action
        /// </summary>
        public bool HasUserSet { get; }
    }

    /// <summary>
    /// Report types are sent by name, so the server sees "Error" or "Crash" in the type field.
    /// </summary>
    public enum DiagnosticsReportTypes
    {
        Error = 0,

        Crash = 1,
    }

    /// <summary>
    /// Reports launch events, diagnostics and keep-alives to the analytics server under the root
    /// given at construction.
    /// </summary>
    public class IxtelinAnalytics : IIxtelinAnalytics
    {
        private const string LaunchPath = "api/v1/events/launch";
        private const string DiagnosticsPath = "api/v1/diagnostics";
        private const string KeepAlivePath = "api/v1/events/keepalive";
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        private readonly string _serverRoot;
        private readonly HttpRequester _requester;
        private readonly object _lock = new object();
        private CancellationTokenSource _keepAliveCts;
        private string _user;
        private bool _disposed;

        public event EventHandler<UserActiveSendedArgs> UserActiveSended;

        public IxtelinAnalytics(string serverRoot, bool debug = false)
        {
            // Trailing slashes collapse to one, so "root//" and "root" both become "root/" and
            // each path constant joins with a single slash.
            _serverRoot = serverRoot.TrimEnd('/') + "/";
            _requester = new HttpRequester(debug);
        }

        /// <summary>
        /// Time between two keep-alive sends; the first is sent when keep-alive is switched on.
        /// </summary>
        internal TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromMinutes(5);

        public void SetUser(string uuid)
        {
            _user = uuid;
        }

        public void SetKeepAlive(bool isKeepAlive)
        {
            lock (_lock)
            {
                if (isKeepAlive)
                {
                    // A second switch-on while a loop runs does nothing, and no loop starts after
                    // Dispose.
                    if (_keepAliveCts != null || _disposed)
                        return;
                    _keepAliveCts = new CancellationTokenSource();
                    // The task is not awaited; the loop catches its own send failures and exits on
                    // cancellation.
                    _ = KeepAliveLoopAsync(_keepAliveCts.Token);
                }
                else if (_keepAliveCts != null)
                {
                    _keepAliveCts.Cancel();
                    _keepAliveCts.Dispose();
                    // Clearing the field lets a later switch-on start a fresh loop with a new
                    // token.
                    _keepAliveCts = null;
                }
            }
        }

        public Task SendLaunchEventAsync(LaunchEventTypes type)
        {
            // Requester failures propagate to the caller; there is no cancellation, and the
            // default 30-second timeout applies.
            return PostAsync(LaunchPath, new { user = _user, type = type.ToString(), time = DateTime.UtcNow }, DefaultTimeout, CancellationToken.None);
        }

        public Task SendDiagnosticsReportAsync(Exception ex, DiagnosticsReportTypes reportType = DiagnosticsReportTypes.Error)
        {
            return SendDiagnosticsReportAsync(ex, reportType, false, DefaultTimeout, CancellationToken.None);
        }

        public Task SendDiagnosticsReportAsync(Exception ex, DiagnosticsReportTypes reportType, bool throwEx, TimeSpan timeout, CancellationToken ct)
        {
            // Source falls back to the type name when the exception has none; Title reads like
            // "System.InvalidOperationException: bad state".
            var info = new DiagnosticsInfo()
            {
                Source = ex.Source ?? ex.GetType().FullName,
                Title = ex.GetType().FullName + ": " + ex.Message,
                Detail = ex.ToString(),
                Actions = string.Empty
            };
            return SendDiagnosticsReportAsync(info, reportType, throwEx, timeout, ct);
        }

        public async Task SendDiagnosticsReportAsync(DiagnosticsInfo diagnosticsInfo, DiagnosticsReportTypes reportType, bool throwEx, TimeSpan timeout, CancellationToken ct)
        {
            var report = new
            {
                user = _user,
                type = reportType.ToString(),
                source = diagnosticsInfo.Source,
                title = diagnosticsInfo.Title,
                detail = diagnosticsInfo.Detail,
                actions = diagnosticsInfo.Actions,
                time = DateTime.UtcNow
            };
            try
            {
                // With throwEx false, every exception, including the caller's cancellation, is
                // swallowed; with true it reaches the caller.
                await PostAsync(DiagnosticsPath, report, timeout, ct).ConfigureAwait(false);
            }
            catch (Exception) when (!throwEx)
            {
            }
        }

        public void Dispose()
        {
            // The loop is stopped before the flag is set; on a repeat call both steps do nothing,
            // so the requester is disposed once.
            SetKeepAlive(false);
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }
            _requester.Dispose();
        }

        private async Task KeepAliveLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Captured before the send, so the event reports whether a user was set when
                    // this keep-alive was built.
                    var hasUserSet = !string.IsNullOrEmpty(_user);
                    await PostAsync(KeepAlivePath, new { user = _user, time = DateTime.UtcNow }, DefaultTimeout, ct).ConfigureAwait(false);
                    // If the loop was stopped during the send, the event is skipped.
                    if (!ct.IsCancellationRequested)
                        UserActiveSended?.Invoke(this, new UserActiveSendedArgs(hasUserSet));
                }
                catch (Exception)
                {
                    // A missed keep-alive is dropped; the next interval tries again.
                }

                try
                {
                    // Cancellation during the wait ends the loop instead of sending again.
                    await Task.Delay(KeepAliveInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private Task<RequestResult> PostAsync(string path, object body, TimeSpan timeout, CancellationToken ct)
        {
            // Adds no query string or headers; default serializer options keep property names as
            // written, such as "user" and "time".
            var options = new RequestOptions() { HostAndPath = _serverRoot + path };
            return _requester.SendAsync(HttpMethod.Post, options, JsonSerializer.Serialize(body), timeout, ct);
        }
    }
}
