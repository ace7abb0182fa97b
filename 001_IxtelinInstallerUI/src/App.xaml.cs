/*
 * Passes the command-line arguments to UIStarter once the WPF application has started.
 */
using System.Windows;

namespace Ixtelin.Installer.UI
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            UIStarter.Start(e.Args);
        }
    }
}
