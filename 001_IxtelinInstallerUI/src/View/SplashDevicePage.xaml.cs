/*
 * Code-behind for a splash page bound to a SplashDeviceViewModel; it handles a text-run click and
 * the close button. On close it sends an AppExitRequestMessage so a recipient can decide whether
 * the app may exit. If exit is approved, it removes the toast notification registration and shuts
 * the app down.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using Ixtelin.Installer.Core.Install;
using Ixtelin.Installer.UI.Message;
using Ixtelin.Installer.UI.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// SplashDevicePage.xaml 的交互逻辑
    /// </summary>
    public partial class SplashDevicePage : UserControl
    {
        public SplashDevicePage(SplashDeviceViewModel splashDeviceViewModel)
        {
            InitializeComponent();
            DataContext = splashDeviceViewModel;
        }

        private void Run_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinLicensePageLink, "");
        }

        private async void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var exitMessage = StrongReferenceMessenger.Default.Send(new AppExitRequestMessage());
            // If no recipient replied, the app exits. Otherwise the awaited response decides, and
            // a false answer cancels the close.
            bool isExit = exitMessage?.HasReceivedResponse != true || await exitMessage.Response;
            if (isExit)
            {
                ExitApp();
            }
        }
        private void ExitApp()
        {
            ToastNotificationManagerCompat.Uninstall();
            App.Current.Shutdown(0);
        }
    }
}
