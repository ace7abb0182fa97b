using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;

namespace Ixtelin.Analytics
{
    public interface IIxtelinAnalytics : IDisposable
    {
        /// <summary>
        /// Raised after each keep-alive send.
        /// </summary>
        event EventHandler<UserActiveSendedArgs> UserActiveSended;

        void SetUser(string uuid);

        /// <summary>
        /// Set keep alive.
        /// If you want to stop send events, call this method with false.
        /// </summary>
        void SetKeepAlive(bool isKeepAlive);

        /// <summary>
        /// Send launch event.
        /// </summary>
        Task SendLaunchEventAsync(LaunchEventTypes type);

        /// <summary>
        /// Overload taking only the exception and report type.
        /// </summary>
        Task SendDiagnosticsReportAsync(Exception ex, DiagnosticsReportTypes reportType);

        /// <summary>
        /// Send diagnostics report.
        /// </summary>
        Task SendDiagnosticsReportAsync(Exception ex, DiagnosticsReportTypes reportType, bool throwEx, TimeSpan timeout, CancellationToken ct);

        /// <summary>
        /// Send diagnostics report by diagnostics info entity attribute.
        /// </summary>
        Task SendDiagnosticsReportAsync(DiagnosticsInfo diagnosticsInfo, DiagnosticsReportTypes reportType, bool throwEx, TimeSpan timeout, CancellationToken ct);
    }
}
