/*
 * Main window that hands its page, dialog and notification hosts to their services and routes
 * every close through a confirmation message. A close first cancels itself and sends
 * AppExitRequestMessage. Exit runs only when no recipient answers or the answer is true. Exit sets
 * the confirmed flag and shuts the application down, which closes the window again, and that
 * second close passes straight through.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Ixtelin.Installer.UI.Message;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// Hosts the top-level pages, the installing-apps drop-down, the in-window notices and the
    /// dialog layer. Closing asks AppExitRequestMessage first; a server error the user gave up on
    /// shuts the app down.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only by Exit, so the close raised by Shutdown is not asked again.
        /// </summary>
        private bool _isExitConfirmed;

        public MainWindow(MainWindowViewModel mainWindowViewModel, TopNavigationService topNavigationService, DialogService dialogService, TransientNotificationService transientNotificationService)
        {
            InitializeComponent();
            DataContext = mainWindowViewModel;
            topNavigationService.Host = PageHost;
            dialogService.Layer = DialogLayer;
            transientNotificationService.Host = NotificationHost;
            StrongReferenceMessenger.Default.Register<MainWindow, AppExitFromServerErrorMessage>(this, (window, message) =>
            {
                // Answers true so the sender has its response before the app goes down.
                message.Reply(true);
                window.Exit();
            });
        }

        protected override async void OnClosing(CancelEventArgs e)
        {
            if (_isExitConfirmed)
            {
                base.OnClosing(e);
                return;
            }

            // Must be set before the await, because the event args are read when OnClosing returns
            // at its first await.
            e.Cancel = true;
            var request = StrongReferenceMessenger.Default.Send(new AppExitRequestMessage());
            if (!request.HasReceivedResponse || await request.Response)
            {
                Exit();
            }
        }

        private void Exit()
        {
            _isExitConfirmed = true;
            // Unregisters first so no further message reaches this window while it shuts down.
            StrongReferenceMessenger.Default.UnregisterAll(this);
            ToastNotificationManagerCompat.Uninstall();
            Application.Current.Shutdown(0);
        }
    }
}
