using System.Windows.Controls;
using Ixtelin.Installer.UI.ViewModel;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// The "all apps" page: the catalogue and the selected app's details, to install it.
    /// </summary>
    public partial class InstallPage : UserControl
    {
        public InstallPage(InstallPageViewModel installPageViewModel)
        {
            InitializeComponent();
            DataContext = installPageViewModel;
        }
    }
}
