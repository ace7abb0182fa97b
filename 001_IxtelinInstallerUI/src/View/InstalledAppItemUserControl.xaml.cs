/*
 * Code-behind for an installed app item view; its constructor only calls InitializeComponent to
 * build the control from its markup.
 */
using System.Windows.Controls;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// InstalledAppItemUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class InstalledAppItemUserControl : UserControl
    {
        public InstalledAppItemUserControl()
        {
            this.InitializeComponent();
        }
    }
}
