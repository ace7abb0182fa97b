/*
 * Content for a cancel-installation popup that a dialog host can hand a parameter and a close
 * callback through the two interfaces it implements. Install and uninstall progress are held as
 * double dependency properties so they can be set or bound from outside. Each change passes
 * through a static callback into a protected virtual hook that subclasses may override.
 */
using Ixtelin.Installer.UI.Navigation;
using System.Windows;
using System.Windows.Controls;
using Ixtelin.Installer.UI.Language.Attached;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// Interaction logic for PopupCancelInstallationUserControl.xaml
    /// </summary>
    public partial class PopupCancelInstallationUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        public PopupCancelInstallationUserControl()
        {
            InitializeComponent();

            this.Loaded += PopupCancelInstallationUserControl_Loaded;
        }

        private void PopupCancelInstallationUserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public double InstallProgressValue
        {
            get
            {
                return (double)GetValue(InstallProgressValueProperty);
            }
            set
            {
                SetValue(InstallProgressValueProperty, value);
            }
        }

        public double UninstallProgressValue
        {
            get
            {
                return (double)GetValue(UninstallProgressValueProperty);
            }
            set
            {
                SetValue(UninstallProgressValueProperty, value);
            }
        }

        /// <summary>
        /// The metadata gives no default, so the property starts at 0.0, the default for double.
        /// </summary>
        public static readonly DependencyProperty InstallProgressValueProperty =
            DependencyProperty.Register("InstallProgressValue", typeof(double), typeof(PopupCancelInstallationUserControl),
                new PropertyMetadata(InstallProgressValue_Changed));

        public static readonly DependencyProperty UninstallProgressValueProperty =
            DependencyProperty.Register("UninstallProgressValue", typeof(double), typeof(PopupCancelInstallationUserControl),
                new PropertyMetadata(UninstallProgressValue_Changed));

        /// <summary>
        /// This callback is registered only for this owner type, so d is this control or a subclass
        /// and the cast succeeds.
        /// </summary>
        private static void InstallProgressValue_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupCancelInstallationUserControl).OnInstallProgressValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// Writing back the new value does not re-enter the callback, because setting a dependency
        /// property to its current value raises no change.
        /// </summary>
        protected virtual void OnInstallProgressValueChanged(double oldValue, double newValue)
        {
            InstallProgressValue = newValue;
        }

        private static void UninstallProgressValue_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupCancelInstallationUserControl).OnUninstallProgressValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        protected virtual void OnUninstallProgressValueChanged(double oldValue, double newValue)
        {
            UninstallProgressValue = newValue;
        }

        /// <summary>
        /// These interface members are stored as plain auto-properties with no change notification.
        /// </summary>
        public object DialogParameter { get; set; }

        public CloseDialogDelegate CloseDialogCallback { get; set; }
    }
}
