/*
 * Compact record of an installed app. It copies names and icon paths from an IxtelinLocalApp but
 * keeps only the module internal names, and it takes its timestamp from the caller rather than
 * from the app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Ixtelin.Installer.Core.Models
{
    public class IxtelinLocalAppSlim
    {
        public IxtelinLocalAppSlim()
        {
        }

        public IxtelinLocalAppSlim(IxtelinLocalApp app, DateTime installtimeStamp)
        {
            InternalName = app.InternalName;
            PublicName = app.PublicName;
            Icon = app.Icon;
            IconLocalPath = app.IconLocalPath;
            // A null Modules list on the source app becomes an empty list, never null.
            Modules = app.Modules?.Select(x => x.ModuleInternalName)?.ToList() ?? new List<string>();
            LastInstalledTimeStamp = installtimeStamp;
            // Null toast icon paths are stored as empty strings. InternalName, PublicName and
            // IconLocalPath are copied without this guard.
            DefaultToastIconLocalPath = app.DefaultToastIconLocalPath ?? string.Empty;
            UninstallToastIconLocalPath = app.UninstallToastIconLocalPath ?? string.Empty;

        }
        public string InternalName { get; set; } = string.Empty;
        public string PublicName { get; set; } = string.Empty;
        public DateTime LastInstalledTimeStamp { get; set; }
        public Uri Icon { get; set; }
        public List<string> Modules { get; set; } = new List<string>();
        public string DefaultToastIconLocalPath { get; set; } = string.Empty;
        public string UninstallToastIconLocalPath { get; set; } = string.Empty;
        public string IconLocalPath { get; set; } = string.Empty;
        public override string ToString()
        {
            return this.InternalName;
        }
    }
}
