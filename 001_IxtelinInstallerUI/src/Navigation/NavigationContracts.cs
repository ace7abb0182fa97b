using System;
using System.Windows;

namespace Ixtelin.Installer.UI.Navigation
{
    /// <summary>
    /// The result a dialog hands back to its host.
    /// </summary>
    public enum UserActionResult
    {
        Cancel,
        Continue,
    }

    /// <summary>
    /// Given to a dialog by its host, so the dialog can close itself.
    /// </summary>
    public delegate void CloseDialogDelegate(UserActionResult result);

    /// <summary>
    /// The host sets the dialog's parameter before the dialog is loaded.
    /// </summary>
    public interface ICanRecieveDialogParameter
    {
        object DialogParameter { get; set; }
    }

    public interface ICanCloseDialog
    {
        CloseDialogDelegate CloseDialogCallback { get; set; }
    }

    /// <summary>
    /// A page, or its DataContext, that takes the parameter it was navigated with.
    /// </summary>
    public interface ICanReceiveNavigationParameter
    {
        object NavigationParameter { get; set; }
    }

    /// <summary>
    /// Top-level navigation in the main window: the splash pages and MainPage.
    /// </summary>
    public interface ITopNavigationService
    {
        void Navigate(Type pageType);

        void Navigate(Type pageType, object parameter);
    }

    /// <summary>
    /// Navigation inside MainPage's frame.
    /// </summary>
    public interface IMainNavigationService
    {
        void Navigate(Type pageType, object parameter, bool useAnimation);
    }

    /// <summary>
    /// Shows a dialog over the main window and returns what the user chose.
    /// </summary>
    public interface IDialogService
    {
        System.Threading.Tasks.Task<UserActionResult> ShowDialogAsync(FrameworkElement dialog, object parameter);
    }

    /// <summary>
    /// Short notices shown inside the main window.
    /// </summary>
    public interface ITransientNotificationService
    {
        void Push(UIElement iconControl, string content);

        void Push(Uri iconUri, string content);
    }

    public class MainNavigationServiceWrapperNavigateArgs : EventArgs
    {
        public MainNavigationServiceWrapperNavigateArgs(Type pageType, object parameter, bool isUseAnimation)
        {
            PageType = pageType;
            Parameter = parameter;
            IsUseAnimation = isUseAnimation;
        }

        public Type PageType { get; }

        public object Parameter { get; }

        public bool IsUseAnimation { get; }
    }

    /// <summary>
    /// Relays navigation requests to MainPage, which listens while it is loaded.
    /// </summary>
    public class MainNavigationServiceWrapper
    {
        public event EventHandler<MainNavigationServiceWrapperNavigateArgs> GoNavigate;
        public event EventHandler GoForward;
        public event EventHandler GoBack;

        public void Navigate(Type pageType, object parameter, bool useAnimation)
        {
            GoNavigate?.Invoke(this, new MainNavigationServiceWrapperNavigateArgs(pageType, parameter, useAnimation));
        }
    }
}
