namespace Ixtelin.Installer.UI.Toast
{
    public enum IxtelinInstallerToastType
    {
        InstallationCompleted,
        UpdateCompleted,
        RepairCompleted,
        UninstallationCompleted,
        RestartRequired,
        ServerAccessUnavailable,
        UnknownError,
    }

    /// <summary>
    /// The toast buttons; each name is its button's argument key.
    /// </summary>
    public enum IxtelinInstallerToastActionType
    {
        Restart,
        RestartLater,
        NetworkRetry,
        NetworkCancelInstall,
        UnknownRetry,
        UnknownClose,
    }
}
