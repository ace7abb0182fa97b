/*
 * Names the states an app's install, update, repair or uninstall pass can be in, and groups them
 * into UI phases through extension methods. Because aliases share values, every check compares
 * numbers, so a status stored as Pending passes IsWaitForDownload just as Queued does. None and
 * SilentInstallManual fall into no phase group, so every predicate below returns false for them.
 */
namespace Ixtelin.Installer.Core.Models
{
    /// <summary>
    /// The state of an app's install, update, repair or uninstall pass. The UI names one state in
    /// several ways; the names of one state share its value, so any of them compares equal.
    /// </summary>
    public enum InstallStatus
    {
        /// <summary>
        /// Zero, so a status field that was never set reads as None.
        /// </summary>
        None = 0,

        /// <summary>
        /// Pending, WaitingForInstalling and WaitingForInstalled all equal 1, so a switch cannot
        /// label two of them as separate cases: duplicate case values do not compile.
        /// </summary>
        Queued = 1,
        Pending = Queued,
        WaitingForInstalling = Queued,
        WaitingForInstalled = Queued,
        WaitingForUpdating = 2,
        WaitingForRepairing = 3,
        WaitingForUninstalling = 4,
        Preparing = 5,

        Downloading = 6,
        DownloadingInstaller = Downloading,
        Resuming = 7,
        DownloadPaused = 8,
        PauseDownloadingInstaller = DownloadPaused,
        DownloadFailed = 9,

        InstallPreparing = 10,
        Installing = 11,
        /// <summary>
        /// Repairing equals Installing, so a running repair and a running install cannot be told
        /// apart by status alone.
        /// </summary>
        Repairing = Installing,
        InstallPaused = 12,
        PauseInstalling = InstallPaused,
        PauseUpdating = InstallPaused,
        PauseRepairing = InstallPaused,
        InstallFailed = 13,
        InstallError = InstallFailed,
        RepairError = InstallFailed,

        VersionDetecting = 14,
        VersionDetectionFailed = 15,
        VersionDetectionSuccessful = 16,
        InstallSuccessful = 17,
        /// <summary>
        /// Four names share 17, and IsReadyToLaunch is true for each of them.
        /// </summary>
        InstallCompleted = InstallSuccessful,
        Success = InstallSuccessful,
        ReadyToLaunch = InstallSuccessful,
        SilentInstallManual = 18,
        Cancelling = 19,

        Uninstalling = 20,
        UninstallFailed = 21,
        UninstallSuccessful = 22,
    }

    /// <summary>
    /// Groups the states into the phases the UI shows.
    /// </summary>
    public static class InstallStatusExtensions
    {
        /// <summary>
        /// Preparing counts as still waiting for the download. The update and repair waits count
        /// too, so they also pass IsInUpdateRange.
        /// </summary>
        public static bool IsWaitForDownload(this InstallStatus status)
        {
            return status == InstallStatus.Queued || status == InstallStatus.WaitingForUpdating
                || status == InstallStatus.WaitingForRepairing || status == InstallStatus.Preparing;
        }

        public static bool IsDownloading(this InstallStatus status)
        {
            return status == InstallStatus.Downloading || status == InstallStatus.Resuming;
        }

        public static bool IsDownloadFailed(this InstallStatus status)
        {
            return status == InstallStatus.DownloadFailed;
        }

        public static bool IsWaitForInstall(this InstallStatus status)
        {
            return status == InstallStatus.InstallPreparing;
        }

        public static bool IsInstalling(this InstallStatus status)
        {
            // Version detection after the installer runs is shown as part of installing.
            return status == InstallStatus.Installing || status == InstallStatus.VersionDetecting;
        }

        public static bool IsInstallFailed(this InstallStatus status)
        {
            // A failed version check counts as an install failure, while DownloadFailed stays in
            // its own group.
            return status == InstallStatus.InstallFailed || status == InstallStatus.VersionDetectionFailed;
        }

        public static bool IsPaused(this InstallStatus status)
        {
            // Every pause alias folds into DownloadPaused or InstallPaused, so this covers pausing
            // an install, update or repair.
            return status == InstallStatus.DownloadPaused || status == InstallStatus.InstallPaused;
        }

        public static bool IsCancelling(this InstallStatus status)
        {
            return status == InstallStatus.Cancelling;
        }

        /// <summary>
        /// An update or repair of an installed app, as opposed to a first install.
        /// </summary>
        public static bool IsInUpdateRange(this InstallStatus status)
        {
            // Only the two waiting states carry the update or repair intent, so once such a pass
            // moves on to Downloading or Installing this returns false.
            return status == InstallStatus.WaitingForUpdating || status == InstallStatus.WaitingForRepairing;
        }

        public static bool IsReadyToLaunch(this InstallStatus status)
        {
            return status == InstallStatus.InstallSuccessful || status == InstallStatus.VersionDetectionSuccessful;
        }

        public static bool IsUninstallStage(this InstallStatus status)
        {
            return status == InstallStatus.WaitingForUninstalling || status == InstallStatus.Uninstalling
                || status == InstallStatus.UninstallFailed || status == InstallStatus.UninstallSuccessful;
        }
    }
}
