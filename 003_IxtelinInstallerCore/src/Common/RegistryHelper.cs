using System;
using Microsoft.Win32;

namespace Ixtelin.Installer.Core.Common
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Reads one value under a full key path that starts with its hive, for example
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\...". A missing key or value, or any failure, gives the
        /// default.
        /// </summary>
        public static object GetRegistryValue(string keyPath, string valueName, object defaultValue)
        {
            try
            {
                return Registry.GetValue(keyPath, valueName, defaultValue) ?? defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
