/*
 * Code-behind for the license splash page. It sets the SplashLicenseViewModel as its data context.
 * When the text run is clicked, it passes Config.IxtelinLicensePageLink, with empty arguments, to
 * AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated.
 */
using Ixtelin.Installer.Core.Install;
using Ixtelin.Installer.UI.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// SplashLicensePage.xaml 的交互逻辑
    /// </summary>
    public partial class SplashLicensePage : UserControl
    {
        public SplashLicensePage(SplashLicenseViewModel splashLicenseViewModel)
        {
            InitializeComponent();
            DataContext = splashLicenseViewModel;
        }

        private void Run_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinLicensePageLink, "");
        }
    }
}
