using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Error;
using Ixtelin.Installer.UI.Message;
using Ixtelin.Installer.UI.View;

namespace Ixtelin.Installer.UI.ViewModel
{
    /// <summary>
    /// Represents a type of window for the <see cref="MainPage"/>.
    /// </summary>
    public enum WindowType
    {
        /// <summary>
        /// The <see cref="MainPage"/> shown as an installer.
        /// </summary>
        Installer,

        /// <summary>
        /// The <see cref="MainPage"/> shown as a notification pop-up window.
        /// </summary>
        Popup,
    }

    /// <summary>
    /// Represents logic for the <see cref="MainPage" />.
    /// </summary>
    public class MainPageViewModel : ObservableRecipient
    {

            private IPopupService popupService;
            private IInstallerHub installerHub;
            /// <summary>
            /// Gets or sets <see langword="true"/> if the <see cref="InstallPage"/> is currently activated; otherwise <see langword="false"/>.
            /// </summary>
            /// <remarks>
            /// <para>
            /// Note that the <see cref="InstallPage"/> might not be the visible page, take <see cref="Window.Activate"/> as an example of when focus is moved to the MainPage.
            /// </para>
            /// <para>
            /// <see cref="IsInstallPageActivated"/> will remain <see langword="true"/> until <see cref="MainPage"/> when the user navigates to a different page or the focus is moved to a different window.
            /// </para>
            /// </remarks>
            public bool IsInstallPageActivated { get; set; }


            /// <summary>
            /// Gets or sets <see langword="true"/> if the <see cref="UninstalledPage"/> is currently activated; otherwise <see langword="false"/>.
            /// </summary>
            /// <remarks>
            /// <para>
            /// Note that the <see cref="UninstalledPage"/> might not be the visible page, take <see cref="Window.Activate"/> as an example of when focus is moved to the MainPage.
            /// </para>
            /// <para>
            /// <see cref="IsUninstalledPageActivated"/> will remain <see langword="true"/> until <see cref="UninstalledPage"/> when the user navigates to a different page or the focus is moved to a different window.
            /// </para>
            /// </remarks>
            public bool IsUninstalledPageActivated { get; set; } = false;


            /// <summary>
            /// To check for EXE uninstall
            /// </summary>
            public bool IsFromUninstallStart { get; set; } = false;

            /// <summary>
            /// Page type the main page opens first, chosen in the constructor from the startup
            /// options.
            /// </summary>
            public System.Type InitPage { get; set; }
            public System.Type InitSubPage { get; set; }
            public MainPageViewModel(IInstallerHub installerHub, IPopupService errorPopupService, StartupOption startupOptions)
            {

                this.installerHub = installerHub;
                this.popupService = errorPopupService;

                // A null startup option falls through to the install page.
                if(startupOptions != null && startupOptions.IsUninstall)
            {
                this.IsFromUninstallStart = true;
                InitPage = typeof(UninstallPage);
                // The uninstall start has no sub page; the install branch leaves the sub page at
                // its default.
                InitSubPage = null;
            }
            else
            {
                // Set in both branches so the flag always matches the first page chosen here.
                this.IsFromUninstallStart = false;
                InitPage = typeof(InstallPage);
            }
        }

        /// <summary>
        /// Register for MainPage
        /// </summary>
        protected override void OnActivated()
        {
            base.OnActivated();

            // The strong reference messenger keeps this model alive until it is unregistered, so
            // the matching unregister on deactivation must stay.
            StrongReferenceMessenger.Default.Register<AppExitRequestMessage>(this, this.MessageHandler);
        }

        /// <summary>
        /// Unregister the handler on MainPage
        /// </summary>
        protected override void OnDeactivated()
        {
            // Without this the messenger would keep sending exit requests to a deactivated page
            // model and keep it in memory.
            base.OnDeactivated();
            StrongReferenceMessenger.Default.Unregister<AppExitRequestMessage>(this);
        }

        /// <summary>
        /// Replies only while apps are still installing, so the exit request gets the warning
        /// pop-up's result only then; otherwise no reply is given.
        /// </summary>
        public void MessageHandler(object receiver, AppExitRequestMessage message)
        {
            if (this.installerHub.GetInstallingApps().Any())
            {
                message.Reply(popupService.ShowRedExitWarningAsync());
            }
        }
    }
}
