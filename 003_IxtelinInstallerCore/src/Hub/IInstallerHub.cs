/*
 * Contract between the UI and the installer core. Query methods return the catalogue and the
 * installed, installing and waiting app lists. Action methods take an app's internal name.
 * InstallAsync, UpdateAsync and RepairAsync return no result, and Uninstall, Pause, Resume, Cancel
 * and Launch are void, so a caller follows outcomes through the events. Device detection has its
 * own methods, and IxtelinDeviceConnected gives the ids that GetDeviceInfoAsync takes.
 */
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Models;

namespace Ixtelin.Installer.Hub
{
    /// <summary>
    /// The facade the UI drives: catalogue, scan, install, update, repair, uninstall, launch,
    /// pause, resume, cancel, reboot, promotions and device detection.
    /// </summary>
    public interface IInstallerHub
    {
        /// <summary>
        /// Its args carry vid, pid, eid and layoutId, the same four ids, in the same order, that
        /// GetDeviceInfoAsync takes.
        /// </summary>
        event EventHandler<IxtelinDeviceEventArgs> IxtelinDeviceConnected;
        event EventHandler<AppInstalledArgs> AppInstalled;
        event EventHandler<AppInstallStatusChangedArgs> AppInstallStatusChanged;
        event EventHandler<AppInstallProgressChangedArgs> AppInstallProgressChanged;
        event EventHandler<AppLaunchedArgs> AppLaunched;
        event EventHandler<AppUninstalledArgs> AppUninstalled;
        event EventHandler<InstallingAppAddedArgs> InstallingAppAdded;
        event EventHandler<InstallingAppRemovedArgs> InstallingAppRemoved;
        event EventHandler<InstalledAppAddedArgs> InstalledAppAdded;
        event EventHandler<InstalledAppRemovedArgs> InstalledAppRemoved;
        event EventHandler<InstalledAppUpdatedArgs> InstalledAppUpdated;

        /// <summary>
        /// The same offline switch is taken by ScanAsync, RepairAsync, Uninstall and
        /// GetPromoteApps.
        /// </summary>
        Task<List<IxtelinServerApp>> GetServerAppsAsync(StartupOption startupOptions, bool isOfflineMode, string culture = "en-US", CancellationToken cancellationToken = default);

        Task ScanAsync(bool isOfflineMode, string culture, CancellationToken cancellationToken);

        List<IxtelinLocalApp> GetInstalledApps();

        List<IxtelinLocalApp> GetInstallingApps();

        List<IxtelinLocalApp> GetWaitingApps();

        Task<Dictionary<int, IxtelinServerAppPromotionMaterial>> GetPromoteApps(string appInternalName, bool isOfflineMode, bool isUninstall);

        string GetChromaAppPublicName();

        bool IsSynapse3Installed();

        Task<bool> GetLatestDetectManagerAsync(CancellationToken cancellationToken, bool isDMQa, bool isDMStaging);

        Task InitDetectManager();

        Task<IxtelinDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken, uint vid, uint pid, uint eid, uint layoutId, bool isDeviceStaging);

        /// <summary>
        /// With isChecksumOnly, only a complete cached installer is used and nothing is
        /// downloaded. The endpoint and staging switches choose the catalogue the app comes from.
        /// </summary>
        Task InstallAsync(string appInternalName, bool isChecksumOnly = false, string epName = null, string epHash = null, bool isStaging = false);

        Task UpdateAsync(string appInternalName);

        Task RepairAsync(string appInternalName, bool isOfflineMode);

        /// <summary>
        /// Unlike the install, update and repair methods it returns neither a task nor a result, so
        /// completion can only be learned through the events.
        /// </summary>
        void Uninstall(string appInternalName, bool isOfflineMode);

        void Pause(string appInternalName);

        void Resume(string appInternalName);

        void Cancel(string appInternalName);

        void Launch(string appInternalName);

        void Reboot();
    }

    /// <summary>
    /// A device the detect manager reports.
    /// </summary>
    public class IxtelinDeviceEventArgs : EventArgs
    {
        /// <summary>
        /// The ids are stored as given, with no check.
        /// </summary>
        public IxtelinDeviceEventArgs(uint vid, uint pid, uint eid, uint layoutId)
        {
            VID = vid;
            PID = pid;
            EID = eid;
            LayoutId = layoutId;
        }

        public uint VID { get; }

        public uint PID { get; }

        public uint EID { get; }

        public uint LayoutId { get; }
    }
}
