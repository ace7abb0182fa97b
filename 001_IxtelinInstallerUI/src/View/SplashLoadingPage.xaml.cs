/*
 * Hosts the loading splash view and sets the SplashLoadingViewModel passed to its constructor as
 * the data context that its XAML bindings read from.
 */
using System.Windows;
using System.Windows.Controls;
using Ixtelin.Installer.Core.Install;
using Ixtelin.Installer.UI.ViewModel;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// SplashLoadingPage.xaml 的交互逻辑
    /// </summary>
    public partial class SplashLoadingPage : UserControl
    {
        public SplashLoadingPage(SplashLoadingViewModel splashLoadingViewModel)
        {
            InitializeComponent();
            DataContext = splashLoadingViewModel;
        }
    }
}
