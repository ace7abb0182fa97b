/*
 * Local view of an app as a set of modules. IxtelinLocalApp takes its version from the primary
 * module, its total size from the sum of the module sizes, and uses the module names and versions
 * to check for cached installer files. IxtelinLocalAppModule holds per-module launch settings and
 * registry locations. Its uninstaller path falls back to a registry read when no value was set
 * directly. MultiText and ThemeIcon are small holders for a text per language tag and an icon URL
 * per theme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixtelin.Installer.Core.Common;
using System.Linq;

namespace Ixtelin.Installer.Core.Models
{
    public class IxtelinLocalApp
    {
        public IxtelinLocalApp()
        {

        }

        public Uri Icon { get; set; }

        public string InternalName { get; set; } = string.Empty;
        public string PublicName { get; set; } = string.Empty;

        public string IconLocalPath { get; set; } = string.Empty;
        public string DefaultToastIconLocalPath { get; set; } = string.Empty;
        public string UninstallToastIconLocalPath { get; set; } = string.Empty;
        public List<IxtelinLocalAppModule> Modules { get; set; } = new List<IxtelinLocalAppModule>();
        public InstallProgress InstallProgress { get; set; } = new InstallProgress();

        /// <summary>
        /// The first module flagged IsPrimary. It is null when no module is flagged or Modules is
        /// null.
        /// </summary>
        public IxtelinLocalAppModule PrimaryModule => Modules?.Find(x => x.IsPrimary);
        /// <summary>
        /// Falls back to new Version(), which is 0.0, when there is no primary module or it has no
        /// version.
        /// </summary>
        public Version Version => PrimaryModule?.ModuleVersion ?? new Version();
        public InstallStatus InstallStatus { get; set; }
        public InstallerErrorCodes InstallerErrorCode { get; set; }

        public DateTime LastInstalledTimeStamp { get; set; }

        public override string ToString()
        {
            return $"{InternalName}:{Version}";
        }

        /// <summary>
        /// Unlike PrimaryModule, this expects Modules to be non-null.
        /// </summary>
        public long AppTotalSize => Modules.Sum(p => p.InstallFileSize);


        /// <summary>
        /// True only when every module has a file named "&lt;name&gt;_&lt;version&gt;.exe" in
        /// cachePath, with spaces in that file name turned into underscores. For example, module
        /// "Core Svc" at version 1.2.3 needs "Core_Svc_1.2.3.exe". A null or empty module list
        /// gives false, and the first missing file stops the scan.
        /// </summary>
        public bool HasInstallFileCache(string cachePath)
        {
            if (Modules == null || Modules.Count == 0) return false;
            foreach (var item in Modules)
            {
                if (!File.Exists(Path.Combine(cachePath, $"{item?.ModuleInternalName}_{item?.ModuleVersion}.exe".Replace(' ', '_'))))
                    return false;
            }
            return true;
        }
    }

    public class IxtelinLocalAppModule
    {
        public string ModuleInternalName { get; set; } = string.Empty;
        public Version ModuleVersion { get; set; } = new Version();
        public string VersionRegistryKey { get; set; } = string.Empty;
        public string VersionRegistryValueName { get; set; } = string.Empty;
        public long InstallFileSize { get; set; }

        public string LauncherPath { get; set; } = string.Empty;
        public string LaunchArgs { get; set; } = string.Empty;
        public bool LaunchRequireAdmin { get; set; }
        public string UninstallFilePathRegistryKey { get; set; } = string.Empty;
        public string UninstallerFilePathRegistryValueName { get; set; } = string.Empty;
        public string uninstallerPath;
        /// <summary>
        /// A value set directly always wins. Otherwise, when both the registry key and the value
        /// name are set, the registry is read on each access and the result is not stored. A
        /// missing value gives an empty string, and a non-string value gives null through the as
        /// cast. With neither set, the unset field is returned as it stands.
        /// </summary>
        public string UninstallerPath
        {
            get
            {
                if (string.IsNullOrEmpty(uninstallerPath))
                {
                    if (!string.IsNullOrEmpty(UninstallFilePathRegistryKey) && !string.IsNullOrEmpty(UninstallerFilePathRegistryValueName))
                    {
                        var regValue = RegistryHelper.GetRegistryValue(UninstallFilePathRegistryKey, UninstallerFilePathRegistryValueName, string.Empty);

                        if (regValue == null) return string.Empty;
                        return regValue as string;
                    }
                    return uninstallerPath;
                }
                else
                {
                    return uninstallerPath;
                }
            }
            set
            {
                uninstallerPath = value;
            }
        }

        public string UninstallerArgs { get; set; } = string.Empty;
        public bool IsPrimary { get; set; }
        public List<string> Dependents { get; set; } = new List<string>();
        public bool IsRegisterForCentral { get; set; }
        public InstallProgress InstallProgress { get; set; } = new InstallProgress();

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares the Dependents list and the
        /// InstallProgress object with the original.
        /// </summary>
        public IxtelinLocalAppModule Clone()
        {
            return (IxtelinLocalAppModule)MemberwiseClone();
        }
        public override string ToString()
        {
            return $"{ModuleInternalName}:{ModuleVersion}";
        }

    }




    public class MultiText
    {
        public string LanguageTag { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    public class ThemeIcon
    {
        public string URL { get; set; } = string.Empty;
        public Themes Theme { get; set; }
    }
}
