/*
 * Drives a catalog tile's look entirely through VisualStateManager states on the Root element.
 * Three boolean dependency properties, all false by default, and the mouse enter and leave
 * overrides each call UpdateVisualState, which recomputes both state groups from the current
 * values rather than from what changed. The first group picks one of Selected, MouseOver,
 * NormalInstalled or Normal; the second picks UpdateAvailable, Installed or NotInstalled, so each
 * call leaves the tile in one state of each group.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// Represents a control that represents an app in the catalog
    /// </summary>
    public partial class InstallPageServerAppControl : UserControl
    {
        public InstallPageServerAppControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets whether the control is installed on the system
        /// </summary>
        public bool IsInstalled
        {
            get { return (bool)GetValue(IsInstalledProperty); }
            set { SetValue(IsInstalledProperty, value); }
        }
        public static readonly DependencyProperty IsInstalledProperty =
            DependencyProperty.Register(nameof(IsInstalled), typeof(bool), typeof(InstallPageServerAppControl),
                                        new PropertyMetadata(false, OnIsInstalledChanged));
        /// <summary>
        /// The as-cast with ?. makes the callback a no-op when d is not this control; like the
        /// other two property callbacks, it always requests animated transitions.
        /// </summary>
        private static void OnIsInstalledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as InstallPageServerAppControl)?.UpdateVisualState(true);
        }

        /// <summary>
        /// Gets or sets whether the control update available
        /// </summary>
        public bool IsUpdateAvailable
        {
            get { return (bool)GetValue(IsUpdateAvailableProperty); }
            set { SetValue(IsUpdateAvailableProperty, value); }
        }
        public static readonly DependencyProperty IsUpdateAvailableProperty =
            DependencyProperty.Register(nameof(IsUpdateAvailable), typeof(bool), typeof(InstallPageServerAppControl),
                                        new PropertyMetadata(false, OnIsUpdateAvailableChanged));
        private static void OnIsUpdateAvailableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as InstallPageServerAppControl)?.UpdateVisualState(true);
        }

        /// <summary>
        /// Gets or sets whether the control is selected
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(InstallPageServerAppControl),
                                        new PropertyMetadata(false, OnIsSelectedChanged));

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as InstallPageServerAppControl)?.UpdateVisualState(true);
        }

        /// <summary>
        /// Hover feeds the first state group through IsMouseOver, so both entering and leaving
        /// recompute the states after the base handler has run.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            UpdateVisualState(true);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            UpdateVisualState(true);
        }

        /// <summary>
        /// GoToElementState is used because the states are looked up on the Root element itself
        /// rather than in a control template.
        /// </summary>
        private void UpdateVisualState(bool useTransitions)
        {
            // Control state (selected/mouse over/normal)
            if (IsSelected)
            {
                VisualStateManager.GoToElementState(Root, "Selected", useTransitions);
            }
            else if (IsMouseOver)
            {
                VisualStateManager.GoToElementState(Root, "MouseOver", useTransitions);
            }
            else if (IsInstalled && !IsUpdateAvailable)
            {
                VisualStateManager.GoToElementState(Root, "NormalInstalled", useTransitions);
            }
            else
            {
                VisualStateManager.GoToElementState(Root, "Normal", useTransitions);
            }

            // Install state (update available/installed/not installed)
            if (IsInstalled)
            {
                if (IsUpdateAvailable)
                {
                    VisualStateManager.GoToElementState(Root, "UpdateAvailable", useTransitions);
                }
                else
                {
                    VisualStateManager.GoToElementState(Root, "Installed", useTransitions);
                }
            }
            else
            {
                VisualStateManager.GoToElementState(Root, "NotInstalled", useTransitions);
            }
        }
    }
}
