/*
 * Reads a local module's installed version and uninstaller path from the registry and stores them
 * on the module, returning whether a usable version was found. ScanApp scans only the app's
 * primary module and returns false when there is none.
 */
using Ixtelin.Installer.Core.Common;
using Ixtelin.Installer.Core.Models;
using System;

namespace Ixtelin.Installer.Core.Install
{
    internal class AppScanner
    {
        public static bool ScanAppModule(IxtelinLocalAppModule appModule)
        {
            var scanResult = false;
            if (!string.IsNullOrEmpty(appModule.VersionRegistryKey))
            {
                var defaultValue = string.Empty;
                var versionStr = RegistryHelper.GetRegistryValue(appModule.VersionRegistryKey, appModule.VersionRegistryValueName, defaultValue) as string;
                // True only when the registry value parses as a version and is not skipped; if it
                // does not parse, the result is false and a null ModuleVersion is set to 0.0.
                if (Version.TryParse(versionStr, out var version))
                {
                    // Skip legacy version
                    if (version.Major < 4 && appModule.ModuleInternalName == "Ixtelin Synapse")
                    {
                        scanResult = false;
                    }
                    else
                    {
                        appModule.ModuleVersion = version;
                        scanResult = true;
                    }
                }
                else if (appModule.ModuleVersion == null)
                {
                    appModule.ModuleVersion = new Version();
                }
            }

            // The uninstaller path is read whether or not a version was found and does not affect
            // the return value; double quotes are removed, so a quoted path is stored without its
            // quotes.
            if (!string.IsNullOrEmpty(appModule.UninstallFilePathRegistryKey))
            {
                var defaultValue = string.Empty;
                var uninstallerPath = RegistryHelper.GetRegistryValue(appModule.UninstallFilePathRegistryKey, appModule.UninstallerFilePathRegistryValueName, defaultValue) as string;
                if (!string.IsNullOrEmpty(uninstallerPath))
                {
                    appModule.UninstallerPath = uninstallerPath?.Replace("\"", "");
                }
            }

            return scanResult;
        }

        public static bool ScanApp(IxtelinLocalApp app)
        {
            var moduleItem = app.PrimaryModule;
            if (moduleItem == null) return false;

            return ScanAppModule(moduleItem);
        }
    }
}
