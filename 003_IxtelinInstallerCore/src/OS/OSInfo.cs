using System.Security.Principal;

namespace Ixtelin.Installer.Core.OS
{
    public static class OSInfo
    {
        /// <summary>
        /// Whether this process runs as the system account.
        /// </summary>
        public static bool IsSystem
        {
            get
            {
                using (var id = WindowsIdentity.GetCurrent())
                {
                    return id.IsSystem;
                }
            }
        }
    }
}
