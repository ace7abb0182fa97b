using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models
{
    /// <summary>
    /// Download and install progress of an app or module. Percentages are 0..1 fractions.
    /// </summary>
    public class InstallProgress
    {
        public long TotalDownloadBytes { get; set; }

        public long DownloadedBytes { get; set; }

        public double InstallProgressPercentage { get; set; }

        public double UninstallProgressPercentage { get; set; }

        [JsonIgnore]
        public double DownloadProgressPercentage => TotalDownloadBytes > 0 ? (double)DownloadedBytes / TotalDownloadBytes : 0d;

        /// <summary>
        /// The download and the installer run count half each.
        /// </summary>
        [JsonIgnore]
        public double TotalInstallProgressPercentage => (DownloadProgressPercentage + InstallProgressPercentage) / 2;
    }
}
