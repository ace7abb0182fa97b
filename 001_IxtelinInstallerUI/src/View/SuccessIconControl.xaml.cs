/*
 * Code-behind for a success icon view; its constructor only calls InitializeComponent to build the
 * control from its markup.
 */
using System.Windows.Controls;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// SuccessIconControl.xaml 的交互逻辑
    /// </summary>
    public partial class SuccessIconControl : UserControl
    {
        public SuccessIconControl()
        {
            InitializeComponent();
        }
    }
}
