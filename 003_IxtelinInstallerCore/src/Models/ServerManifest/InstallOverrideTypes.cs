namespace Ixtelin.Installer.Core.Models.ServerManifest
{
    /// <summary>
    /// What one install pass does to the app.
    /// </summary>
    public enum InstallOverrideTypes
    {
        Install = 0,
        Update = 1,
        Repair = 2,
    }
}
