using System.Windows.Controls;
using Ixtelin.Installer.UI.ViewModel;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// The installed-apps page: update, repair, uninstall and launch.
    /// </summary>
    public partial class UninstallPage : UserControl
    {
        public UninstallPage(InstalledPageViewModel installedPageViewModel)
        {
            InitializeComponent();
            DataContext = installedPageViewModel;
        }
    }
}
