/*
 * Reports facts about the running Windows machine for the installer: OS name and version label,
 * bitness, UI locale, free space on the system drive, and a version string tagged with the entry
 * assembly's version. Most values are worked out again on every read. SystemDrive is set once when
 * the type initialises and is the default drive for the disk-space checks. When the process runs
 * as the system account, the locale is read from the impersonated login user's registry hive
 * instead of the process culture.
 */
using Ixtelin.Installer.Core.Security;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Ixtelin.Installer.Core.Common
{
    public static class EnvironmentVar
    {
        /// <summary>
        /// Holds the root of the system directory, such as C:\, read once at type initialisation.
        /// GetAvailableSpace matches it against DriveInfo names, so any value put here must keep
        /// that form.
        /// </summary>
        public static string SystemDrive = Path.GetPathRoot(Environment.SystemDirectory);

        public static string OSName
        {
            get
            {
                return "WINDOWS";
            }
        }

        public static string OSMajorVersion
        {
            get
            {
                // Takes the first dotted run of digits in the OS description, so "Microsoft
                // Windows 10.0.22621" gives Major 10 and Build 22621. Windows 11 still reports
                // major version 10, so build 22000 is the dividing line; versions 6.1, 6.2 and 6.3
                // map to 7, 8 and 8.1.
                Version OSVersion = new Version(Regex.Match(RuntimeInformation.OSDescription, @"\d+(\.\d+)+").Value);
                if (OSVersion.Major == 10 && OSVersion.Build < 22000)
                {
                    return "10";
                }
                else if (OSVersion.Major == 10 && OSVersion.Build >= 22000)
                {
                    return "11";
                }
                else if (OSVersion.Major == 6 && OSVersion.Minor == 3)
                {
                    return "8.1";
                }
                else if (OSVersion.Major == 6 && OSVersion.Minor == 2)
                {
                    return "8";
                }
                else if (OSVersion.Major == 6 && OSVersion.Minor == 1)
                {
                    return "7";
                }

                // Any other version falls back to its bare major number, so 6.0 gives "6".
                return OSVersion.Major.ToString();
            }
        }

        public static int CpuArchitecture
        {
            get
            {
                // Reflects the operating system's bitness, not the process's: a 32-bit process on
                // 64-bit Windows still gets 64.
                if (!Environment.Is64BitOperatingSystem)
                    return 86;
                return 64;
            }
        }


        public static string Locale
        {
            get
            {
                // Make sure if it's running under system
                if (WindowsIdentity.GetCurrent().IsSystem)
                {
                    using (OsLoginUserImpersonator impersonator = new OsLoginUserImpersonator(-1))
                    {
                        // The SID is read inside the using block, so it belongs to whatever
                        // identity the impersonator set up. That SID locates the user's hive under
                        // HKEY_USERS.
                        SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
                        if (sid == null)
                        {
                            return CultureInfo.CurrentUICulture.Name;
                        }
                        // The "en-US" fallback is a plain string, not a string array. If that
                        // default is what comes back, the as-cast yields null and the current UI
                        // culture is used; otherwise the first preferred language wins.
                        string[] preferLanguages = RegistryHelper.GetRegistryValue(@"HKEY_USERS\" + sid.Value + "\\Control Panel\\Desktop", "PreferredUILanguages", "en-US") as string[];
                        if (preferLanguages == null)
                        {
                            return CultureInfo.CurrentUICulture.Name;
                        }
                        return preferLanguages[0];
                    }
                }
                else
                {
                    return CultureInfo.CurrentUICulture.Name;
                }
            }
        }

        /// <summary>
        /// Get the available space for targe partition, e.g. C:\
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public static long GetAvailableSpace(string driveLetter = "")
        {
            if (driveLetter == "")
            {
                driveLetter = EnvironmentVar.SystemDrive;
            }

            // The match against DriveInfo.Name is exact, and those names end in a backslash. So
            // "C:" finds no drive, and the method returns 0.
            var drive = DriveInfo.GetDrives().FirstOrDefault(p => p.Name == driveLetter);

            if (drive == null)
            {
                return 0;
            }

            return drive.TotalFreeSpace;
        }

        /// <summary>
        /// It verifies that if PC's Disk Space is Enough.
        /// </summary>
        /// <param name="targetSize"></param>
        /// <returns></returns>
        public static bool IsDiskSpaceEnough(long targetSize)
        {
            var size = GetAvailableSpace("");
            // The target must be strictly below the system drive's free space. An unmatched drive
            // reports 0, so any positive target is then judged not to fit.
            return targetSize < size;
        }

        public static String GetLwiVersionString()
        {
            try
            {
                // GetEntryAssembly can return null when there is no managed entry point. Any
                // failure here falls back to the fixed version string.
                return "IxtelinLWI/" + Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
                return "IxtelinLWI/2.1";
            }
        }
    }
}
