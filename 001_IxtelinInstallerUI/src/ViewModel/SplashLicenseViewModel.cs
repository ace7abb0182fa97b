/*
 * Backs a license splash page whose single command records an install-page-viewed event, unless
 * uninstalling, and then navigates to the main page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.View;
using System.Threading.Tasks;
using Ixtelin.Installer.Core.Models;
using System;

namespace Ixtelin.Installer.UI.ViewModel
{
    public class SplashLicenseViewModel : ObservableRecipient
    {
        private ILogger log { get; set; }
        private IInstallerHub installerHub { get; set; }
        private ITopNavigationService navigationService;
        private KinesisBigDataClient kinesisBigDataClient;
        private StartupOption startupOptions;
        public RelayCommand GoToMainPageCommand { get; }

        public SplashLicenseViewModel(ILogger log, IInstallerHub installerHub, ITopNavigationService navigationService, StartupOption startupOptions, KinesisBigDataClient kinesisBigDataClient)
        {
            // Logs through the constructor argument because the log field is only assigned on the
            // next line.
            log.LogInformation("SplashLicenseViewModel");
            this.log = log;
            this.installerHub = installerHub;
            this.navigationService = navigationService;
            this.kinesisBigDataClient = kinesisBigDataClient;
            this.startupOptions = startupOptions;
            GoToMainPageCommand = new RelayCommand(GoToMainPage);

        }
        protected override void OnActivated()
        {
            base.OnActivated();
        }

        private void GoToMainPage()
        {
            // The telemetry task is started without being awaited, so navigation happens
            // immediately.
            SendBigData();
            navigationService.Navigate(typeof(MainPage));
        }

        private async Task SendBigData()
        {
            // The event is skipped when the startup options are null or the installer runs in
            // uninstall mode.
            if (startupOptions != null)
            {
                if (!startupOptions.IsUninstall)
                {
                    await BigDataHelper.SendBigData(log, kinesisBigDataClient, startupOptions, IxtelinEventCategory.APM, IxtelinEventAction.APM_InstallAppPageViewed, IxtelinEventPromoteMethod.None, startupOptions.AppInternalName).ConfigureAwait(false);
                }
            }
        }
    }
}
