/*
 * Binds one module of a catalogue app from the server JSON: how to download and install it, how to
 * read its installed version and uninstaller from the registry, and how to launch it.
 * CreateLocalAppModule turns it into the local module that tracks this machine's copy.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Ixtelin.Installer.Core.Models.ServerManifest;

namespace Ixtelin.Installer.Core.Models
{
    /// <summary>
    /// One installable module (an installer package) of a catalogue app.
    /// </summary>
    public class IxtelinServerAppModule
    {
        [JsonPropertyName("name")]
        public string ModuleInternalName { get; set; } = string.Empty;

        [JsonPropertyName("version")]
        public string ModuleVersion { get; set; } = string.Empty;

        [JsonPropertyName("file_size")]
        public long InstallFileSize { get; set; }

        [JsonPropertyName("is_primary")]
        public bool InstallIsPrimary { get; set; }

        /// <summary>
        /// CreateLocalAppModule does not copy DownloadUrl, InstallParameters, InstallLocation,
        /// InstallRequireReboot or ErrorMapping, so anything that downloads or runs the installer
        /// needs this server object.
        /// </summary>
        [JsonPropertyName("download_url")]
        public string DownloadUrl { get; set; }

        [JsonPropertyName("install_parameters")]
        public string InstallParameters { get; set; }

        [JsonPropertyName("install_location")]
        public string InstallLocation { get; set; }

        /// <summary>
        /// Nullable, so a manifest that omits require_reboot (null) can be told apart from one that
        /// says false.
        /// </summary>
        [JsonPropertyName("require_reboot")]
        public bool? InstallRequireReboot { get; set; }

        /// <summary>
        /// Installer exit code, as a decimal string, to the error it stands for.
        /// </summary>
        [JsonPropertyName("error_mapping")]
        public Dictionary<string, IxtelinServerAppErrorMapping> ErrorMapping { get; set; }

        [JsonPropertyName("version_registry_key")]
        public string VersionRegistryKey { get; set; } = string.Empty;

        [JsonPropertyName("version_registry_value")]
        public string VersionRegistryValueName { get; set; } = string.Empty;

        [JsonPropertyName("uninstaller_registry_key")]
        public string UninstallFilePathRegistryKey { get; set; } = string.Empty;

        [JsonPropertyName("uninstaller_registry_value")]
        public string UninstallerFilePathRegistryValueName { get; set; } = string.Empty;

        [JsonPropertyName("uninstall_parameters")]
        public string UninstallerArgs { get; set; } = string.Empty;

        [JsonPropertyName("launcher_path")]
        public string LauncherPath { get; set; } = string.Empty;

        [JsonPropertyName("launch_parameters")]
        public string LaunchArgs { get; set; } = string.Empty;

        [JsonPropertyName("launch_require_admin")]
        public bool LaunchRequireAdmin { get; set; }

        /// <summary>
        /// An explicit null in the JSON can replace this empty list, and CreateLocalAppModule swaps
        /// it back to an empty one.
        /// </summary>
        [JsonPropertyName("dependents")]
        public List<string> Dependents { get; set; } = new List<string>();

        /// <summary>
        /// The local module starts at the catalogue version; AppScanner replaces it with the
        /// installed one.
        /// </summary>
        public IxtelinLocalAppModule CreateLocalAppModule()
        {
            // Version.TryParse needs at least a major and a minor part: "1.2.3" gives 1.2.3, but
            // "", "1" or "v1.0" fail and leave new Version(), which is 0.0. Each call makes a
            // fresh InstallProgress, so local modules never share progress.
            return new IxtelinLocalAppModule()
            {
                ModuleInternalName = ModuleInternalName,
                ModuleVersion = Version.TryParse(ModuleVersion, out var version) ? version : new Version(),
                VersionRegistryKey = VersionRegistryKey,
                VersionRegistryValueName = VersionRegistryValueName,
                InstallFileSize = InstallFileSize,
                LauncherPath = LauncherPath,
                LaunchArgs = LaunchArgs,
                LaunchRequireAdmin = LaunchRequireAdmin,
                UninstallFilePathRegistryKey = UninstallFilePathRegistryKey,
                UninstallerFilePathRegistryValueName = UninstallerFilePathRegistryValueName,
                UninstallerArgs = UninstallerArgs,
                IsPrimary = InstallIsPrimary,
                Dependents = Dependents ?? new List<string>(),
                InstallProgress = new InstallProgress()
            };
        }

        public override string ToString()
        {
            // Uses the raw version string, so name "core" with version "2.1" prints "core:2.1".
            return $"{ModuleInternalName}:{ModuleVersion}";
        }
    }
}
