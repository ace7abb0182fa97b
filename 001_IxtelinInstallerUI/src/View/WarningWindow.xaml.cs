/*
 * A warning dialog whose two buttons close it and report the choice through DialogResult: continue
 * gives true and cancel gives false.
 */
using Ixtelin.Installer.UI.Message;
using System.Windows;
using System.Windows.Controls;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// WarningWindow.xaml 的交互逻辑
    /// </summary>
    public partial class WarningWindow : Window
    {
        public WarningWindow()
        {
            InitializeComponent();
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works on a window opened with ShowDialog, and it already
            // closes that window.
            this.DialogResult = false;
            this.Close();
        }

        private void continueBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
