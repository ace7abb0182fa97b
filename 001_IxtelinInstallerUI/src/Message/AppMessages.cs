using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Ixtelin.Installer.UI.Message
{
    /// <summary>
    /// "May the app exit?" A receiver replies false to keep it open; with no reply it exits.
    /// </summary>
    public class AppExitRequestMessage : AsyncRequestMessage<bool>
    {
    }

    /// <summary>
    /// The user gave up on a server error; the app shuts down.
    /// </summary>
    public class AppExitFromServerErrorMessage : AsyncRequestMessage<bool>
    {
    }

    public class AppInstallPageActivatedMessage
    {
    }

    public class AppUninstallPageActivatedMessage
    {
    }
}
