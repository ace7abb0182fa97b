/*
 * Implements navigation, dialog and notification services on WPF elements that are handed over
 * through the settable Host and Layer properties, which must be set before the first call.
 * Top-level navigation swaps the host's content and moves ObservableRecipient activation from the
 * old page to the new one. MainNavigationService only forwards to the wrapper. Dialogs stack on a
 * panel and finish their task when the dialog calls back. All UI work is marshalled to the UI
 * thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Ixtelin.Installer.UI.View;

namespace Ixtelin.Installer.UI.Navigation
{
    /// <summary>
    /// Shows the top-level pages in the main window's page host. A page's view model is active
    /// while the page is shown.
    /// </summary>
    public class TopNavigationService : ITopNavigationService
    {
        private readonly IServiceProvider _serviceProvider;

        public TopNavigationService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public ContentControl Host { get; set; }

        public void Navigate(Type pageType)
        {
            Navigate(pageType, null);
        }

        /// <summary>
        /// The parameter reaches the page's view model, or the page, before it is activated.
        /// </summary>
        public void Navigate(Type pageType, object parameter)
        {
            // Invoke is synchronous, so a background caller finds the new page shown once this
            // returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // With IsActive false, the old recipient stops receiving messages; as a singleton
                // it keeps its state for later.
                if (GetRecipient(Host.Content) is ObservableRecipient previous)
                {
                    previous.IsActive = false;
                }

                // GetService returns null for an unregistered type, and the host then shows
                // nothing.
                var page = _serviceProvider.GetService(pageType) as FrameworkElement;
                // The DataContext takes precedence: when it receives the parameter, the page
                // itself does not.
                if (page?.DataContext is ICanReceiveNavigationParameter contextReceiver)
                {
                    contextReceiver.NavigationParameter = parameter;
                }
                else if (page is ICanReceiveNavigationParameter receiver)
                {
                    receiver.NavigationParameter = parameter;
                }

                Host.Content = page;
                if (GetRecipient(page) is ObservableRecipient current)
                {
                    // Activated only after the content is set, so the view model starts receiving
                    // messages once its page is visible.
                    current.IsActive = true;
                }
            });
        }

        private static object GetRecipient(object page)
        {
            // Prefers a DataContext that is an ObservableRecipient; otherwise returns the page
            // itself, which may or may not be one.
            return page is FrameworkElement element && element.DataContext is ObservableRecipient ? element.DataContext : page;
        }
    }

    /// <summary>
    /// Navigation inside MainPage, through the wrapper MainPage listens to.
    /// </summary>
    public class MainNavigationService : IMainNavigationService
    {
        private readonly MainNavigationServiceWrapper _wrapper;

        public MainNavigationService(MainNavigationServiceWrapper wrapper)
        {
            _wrapper = wrapper;
        }

        public void Navigate(Type pageType, object parameter, bool useAnimation)
        {
            _wrapper.Navigate(pageType, parameter, useAnimation);
        }
    }

    /// <summary>
    /// Shows dialogs on the main window's dialog layer, the newest on top.
    /// </summary>
    public class DialogService : IDialogService
    {
        public Panel Layer { get; set; }

        public Task<UserActionResult> ShowDialogAsync(FrameworkElement dialog, object parameter)
        {
            // Completes only through the close callback below, so the returned task ends when the
            // dialog closes itself, not when this method returns.
            var result = new TaskCompletionSource<UserActionResult>();
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (dialog is ICanRecieveDialogParameter receiver)
                {
                    receiver.DialogParameter = parameter;
                }
                if (dialog is ICanCloseDialog closable)
                {
                    closable.CloseDialogCallback = userResult =>
                    {
                        // Removing this dialog uncovers any dialog beneath it; the layer collapses
                        // once it is empty.
                        Layer.Children.Remove(dialog);
                        Layer.Visibility = Layer.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                        // TrySetResult ignores any callback after the first.
                        result.TrySetResult(userResult);
                    };
                }
                dialog.HorizontalAlignment = HorizontalAlignment.Center;
                dialog.VerticalAlignment = VerticalAlignment.Center;
                Layer.Children.Add(dialog);
                Layer.Visibility = Visibility.Visible;
            });
            return result.Task;
        }
    }

    public class TransientNotificationService : ITransientNotificationService
    {
        public TransientNotificationHostControl Host { get; set; }

        public void Push(UIElement iconControl, string content)
        {
            Application.Current.Dispatcher.Invoke(() => Host.Push(iconControl, content));
        }

        public void Push(Uri iconUri, string content)
        {
            Application.Current.Dispatcher.Invoke(() => Host.Push(iconUri, content));
        }
    }
}
