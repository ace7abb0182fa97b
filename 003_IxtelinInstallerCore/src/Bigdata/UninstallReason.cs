namespace Ixtelin.Installer.Core.Bigdata
{
    /// <summary>
    /// The reason the user picks in the uninstall feedback.
    /// </summary>
    public enum UninstallReason
    {
        None,
        NoLongerNeed,
        DidntKnowHowToUse,
        WerentUsingEnough,
        CrashOften,
        OtherReason,
    }
}
