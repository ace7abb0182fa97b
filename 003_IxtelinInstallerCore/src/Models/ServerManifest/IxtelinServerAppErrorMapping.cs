using System;
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models.ServerManifest
{
    /// <summary>
    /// The error an installer exit code stands for, given by name or by number.
    /// </summary>
    public class IxtelinServerAppErrorMapping
    {
        [JsonPropertyName("lwi_error_code")]
        public string LwiErrorCode { get; set; } = string.Empty;

        /// <summary>
        /// A value that names no error gives UnknownError.
        /// </summary>
        public InstallerErrorCodes GetLwiErrorCode()
        {
            if (Enum.TryParse<InstallerErrorCodes>(LwiErrorCode, out var code) && Enum.IsDefined(code))
            {
                return code;
            }
            return InstallerErrorCodes.UnknownError;
        }
    }
}
