namespace Ixtelin.Installer.Hub
{
    /// <summary>
    /// The installer's start-up options: the app it was started for, culture, offline and
    /// uninstall modes, the device page, and the QA and staging switches.
    /// </summary>
    public class StartupOption
    {
        public string AppInternalName { get; set; } = string.Empty;

        public string Culture { get; set; } = "en-US";

        public bool IsOfflineMode { get; set; }

        public bool IsUninstall { get; set; }

        public bool ShowDevice { get; set; }

        public bool IsAutoLaunchAfterInstall { get; set; }

        public bool IsDMQa { get; set; }

        public bool IsDMStaging { get; set; }

        public bool IsDeviceStaging { get; set; }
    }
}
