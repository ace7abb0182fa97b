/*
 * Code-behind for the installing-app dropdown list; the constructor only calls
 * InitializeComponent, and the control holds no logic or state.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// InstallingAppListDropdownControl.xaml 的交互逻辑
    /// </summary>
    public partial class InstallingAppListDropdownControl : UserControl
    {
        public InstallingAppListDropdownControl()
        {
            this.InitializeComponent();
        }
    }
}
