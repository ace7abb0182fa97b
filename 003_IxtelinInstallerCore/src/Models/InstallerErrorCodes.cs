using System;

namespace Ixtelin.Installer.Core.Models
{
    /// <summary>
    /// The error of the last pass. Values come from a module's error mapping or straight from the
    /// installer's exit code; the names of one error share its value.
    /// </summary>
    public enum InstallerErrorCodes
    {
        None = 0,
        UnknownError = 1,

        NotEnoughDiskSpace = 112,
        NoDiskSpace = NotEnoughDiskSpace,
        AVAILABLE_DISK_SPACE_NOT_ENOUGH = NotEnoughDiskSpace,

        Reboot = 3010,

        NetworkNotReachable = 10001,
        NETWORK_UNAVILIABLE = NetworkNotReachable,
        PackageDownloadFailed = 10002,
        DownloadServerError_CDN = PackageDownloadFailed,
        FileNotFoundError_CDN = 10003,
        LASTEST_VERSION_MISSING = FileNotFoundError_CDN,
        DownloadServerError_IM = 10004,
        DOWNLOAD_INFOMATION_ERROR = DownloadServerError_IM,
        ChecksumFailedException = 10005,

        ServerError_RetryLater = 10429,
        ServerError_InternalServerError = 10500,
        ServerError_ServiceUnavailable = 10503,
    }

    public static class InstallerErrorCodesExtensions
    {
        /// <summary>
        /// True for UnknownError and for raw exit codes that name no error.
        /// </summary>
        public static bool IsUnknown(this InstallerErrorCodes code)
        {
            return code == InstallerErrorCodes.UnknownError || !Enum.IsDefined(code);
        }
    }
}
