/*
 * Shows a device splash screen from an IxtelinDeviceInfo passed as the navigation parameter. From
 * that info it picks one of three displays: an image path, SVG category markup loaded from disk,
 * or the default image. It also picks a display name localized to the startup culture. Each image
 * branch sets the three Show flags together, so exactly one is true afterwards.
 * GoToMainPageCommand sends a page-view telemetry event when not uninstalling, then navigates to
 * the main page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Message;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.View;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Ixtelin.Installer.UI.ViewModel
{
    public class SplashDeviceViewModel : ObservableRecipient, ICanReceiveNavigationParameter
    {
        private ILogger log { get; set; }
        private IInstallerHub installerHub { get; set; }
        private ITopNavigationService navigationService;
        private KinesisBigDataClient kinesisBigDataClient;
        private StartupOption startupOptions;
        private uint vid { get; set; }
        private uint pid { get; set; }
        private uint eid { get; set; }
        private uint layoutid { get; set; }
        private string deviceName;
        public string DeviceName
        {
            get => deviceName;
            set => SetProperty(ref deviceName, value);
        }
        private string deviceImage;
        public string DeviceImage
        {
            get => deviceImage;
            set => SetProperty(ref deviceImage, value);
        }

        private string deviceCatImage;
        public string DeviceCatImage
        {
            get => deviceCatImage;
            set => SetProperty(ref deviceCatImage, value);
        }

        private bool showDeviceCategoryImage;
        public bool ShowDeviceCategoryImage
        {
            get => showDeviceCategoryImage;
            set => SetProperty(ref showDeviceCategoryImage, value);
        }

        private bool showDeviceImage;
        public bool ShowDeviceImage
        {
            get => showDeviceImage;
            set => SetProperty(ref showDeviceImage, value);
        }

        private bool showDefaultImage;
        public bool ShowDefaultImage
        {
            get => showDefaultImage;
            set => SetProperty(ref showDefaultImage, value);
        }


        public RelayCommand GoToMainPageCommand { get; }

        private object navigationParameter;
        public object NavigationParameter
        {
            get => navigationParameter;
            set
            {
                // The backing field is never assigned in this setter, so it stays null. Any
                // non-null value therefore reaches the handler, and null takes the default-image
                // branch.
                if (navigationParameter != value)
                {
                    // A value that is not an IxtelinDeviceInfo is cast to null and then ignored by
                    // the handler, so the image flags stay unchanged.
                    HandleDeviceInfoArgs(value as IxtelinDeviceInfo);
                }
                else
                {
                    log.LogInformation("null NavigationParameter");
                    log.LogInformation("Show DefaultImage");
                    ShowDeviceCategoryImage = false;
                    ShowDeviceImage = false;
                    ShowDefaultImage = true;

                }
            }
        }

        public SplashDeviceViewModel(ILogger log, IInstallerHub installerHub, ITopNavigationService navigationService, KinesisBigDataClient kinesisBigDataClient, StartupOption startupOptions)
        {
            this.log = log;
            this.installerHub = installerHub;

            this.navigationService = navigationService;
            this.kinesisBigDataClient = kinesisBigDataClient;
            this.startupOptions = startupOptions;

            GoToMainPageCommand = new RelayCommand(GoToMainPage);
        }

        protected override void OnActivated()
        {
            log.LogInformation($"Activated SplashDeviceViewModel");
            base.OnActivated();
            IsActive = true;
        }

        private void HandleDeviceInfoArgs(IxtelinDeviceInfo deviceInfo)
        {
            log.LogInformation($"HandleDeviceInfoArgs");
            // Once DeviceImage has been set, later parameters are ignored. The SVG and default
            // branches leave DeviceImage null, so a later parameter can still replace their
            // result.
            if (DeviceImage == null && deviceInfo != null)
            {
                // The device image is preferred, but only if its cached file exists. Otherwise the
                // category image is tried, and otherwise the default is used.
                if (!string.IsNullOrEmpty(deviceInfo.DeviceImageCachePath) && System.IO.File.Exists(deviceInfo.DeviceImageCachePath))
                {
                    log.LogInformation($"Show DeviceImage");
                    ShowDeviceCategoryImage = false;
                    ShowDeviceImage = true;
                    ShowDefaultImage = false;
                    DeviceImage = deviceInfo.DeviceImageCachePath;
                }
                else if (!string.IsNullOrEmpty(deviceInfo.DeviceCategoryCachePath) && System.IO.File.Exists(deviceInfo.DeviceCategoryCachePath))
                {
                    log.LogInformation($"Show CategoryImage");
                    // SVG category files are read as markup text into DeviceCatImage. Other
                    // formats are shown by path through DeviceImage, just like a device image.
                    if (deviceInfo.DeviceCategoryCachePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowDeviceCategoryImage = true;
                        ShowDeviceImage = false;
                        ShowDefaultImage = false;
                        DeviceCatImage = System.IO.File.ReadAllText(deviceInfo.DeviceCategoryCachePath);
                    }
                    else
                    {
                        ShowDeviceCategoryImage = false;
                        ShowDeviceImage = true;
                        ShowDefaultImage = false;
                        DeviceImage = deviceInfo.DeviceCategoryCachePath;
                    }
                }
                else
                {
                    log.LogInformation($"Show Default Image");
                    ShowDeviceCategoryImage = false;
                    ShowDeviceImage = false;
                    ShowDefaultImage = true;
                }

                //Device name
                if (LanguageTags.TryGetLanguageTagValue(startupOptions.Culture, out var tags))
                {
                    //search device name
                    var similar = deviceInfo.DeviceDisplayName.Keys.Intersect(tags, StringComparer.OrdinalIgnoreCase);
                    if (similar.Any())
                    {
                        DeviceName = deviceInfo.DeviceDisplayName[similar.First()];
                    }
                    else
                    {
                        DeviceName = deviceInfo.DeviceName;
                    }
                }
                else
                {
                    DeviceName = deviceInfo.DeviceName;
                }
            }
        }

        protected override void OnDeactivated()
        {
            log.LogInformation($"Leave SplashDeviceViewModel");
            base.OnDeactivated();
            IsActive = false;
        }

        private void GoToMainPage()
        {
            // The telemetry task is not awaited, so navigation proceeds right away, without
            // waiting for the event to be sent.
            SendBigData();
            navigationService.Navigate(typeof(MainPage));
        }

        private async Task SendBigData()
        {
            // No event is sent when the startup options are missing or in uninstall mode.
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
