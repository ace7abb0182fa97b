/*
 * Argument types for the installer hub's app events; each carries the IxtelinLocalApp it concerns.
 * Each hub event in IInstallerHub is declared with its own type, most of which add nothing to
 * AppEventArgs. The two install-pass types also carry an InstallOverrideTypes value, and the
 * IsInstall, IsUpdate and IsRepair flags are read from it.
 */
using System;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Core.Models.ServerManifest;

namespace Ixtelin.Installer.Core.Events
{
    /// <summary>
    /// An event about one app.
    /// </summary>
    public class AppEventArgs : EventArgs
    {
        public AppEventArgs(IxtelinLocalApp app)
        {
            App = app;
        }

        /// <summary>
        /// Read-only after construction; the constructor does not check it for null.
        /// </summary>
        public IxtelinLocalApp App { get; }
    }

    /// <summary>
    /// An event of an install pass, flagged with what the pass does.
    /// </summary>
    public class AppInstallPassEventArgs : AppEventArgs
    {
        public AppInstallPassEventArgs(IxtelinLocalApp app, InstallOverrideTypes overrideType) : base(app)
        {
            OverrideType = overrideType;
        }

        public InstallOverrideTypes OverrideType { get; }

        /// <summary>
        /// At most one of the three flags is true; a value other than Install, Update or Repair
        /// leaves all three false.
        /// </summary>
        public bool IsInstall => OverrideType == InstallOverrideTypes.Install;

        public bool IsUpdate => OverrideType == InstallOverrideTypes.Update;

        public bool IsRepair => OverrideType == InstallOverrideTypes.Repair;
    }

    public class InstalledAppAddedArgs : AppEventArgs
    {
        public InstalledAppAddedArgs(IxtelinLocalApp app) : base(app) { }
    }

    public class InstalledAppRemovedArgs : AppEventArgs
    {
        public InstalledAppRemovedArgs(IxtelinLocalApp app) : base(app) { }
    }

    public class InstalledAppUpdatedArgs : AppEventArgs
    {
        public InstalledAppUpdatedArgs(IxtelinLocalApp app) : base(app) { }
    }

    public class InstallingAppAddedArgs : AppEventArgs
    {
        public InstallingAppAddedArgs(IxtelinLocalApp app) : base(app) { }
    }

    public class InstallingAppRemovedArgs : AppEventArgs
    {
        public InstallingAppRemovedArgs(IxtelinLocalApp app) : base(app) { }
    }

    public class AppInstallProgressChangedArgs : AppEventArgs
    {
        public AppInstallProgressChangedArgs(IxtelinLocalApp app) : base(app) { }
    }

    public class AppLaunchedArgs : AppEventArgs
    {
        public AppLaunchedArgs(IxtelinLocalApp app) : base(app) { }
    }

    public class AppUninstalledArgs : AppEventArgs
    {
        public AppUninstalledArgs(IxtelinLocalApp app) : base(app) { }
    }

    /// <summary>
    /// Carries the pass kind, so a handler can tell an update's status change from an install's or
    /// a repair's.
    /// </summary>
    public class AppInstallStatusChangedArgs : AppInstallPassEventArgs
    {
        public AppInstallStatusChangedArgs(IxtelinLocalApp app, InstallOverrideTypes overrideType) : base(app, overrideType) { }
    }

    /// <summary>
    /// Raised with the same pass kind, so one handler can treat a finished install, update and
    /// repair differently.
    /// </summary>
    public class AppInstalledArgs : AppInstallPassEventArgs
    {
        public AppInstalledArgs(IxtelinLocalApp app, InstallOverrideTypes overrideType) : base(app, overrideType) { }
    }
}
