/*
 * Draws a speech-bubble popup for an owner element from its Popup attached properties: an arrow
 * polygon above a bordered box that holds the content, placed by a custom callback. Open and Close
 * set both the WPF Popup and the owner's IsOpen value, and the popup's Closed event writes false
 * back so the two stay in step. Property changes call Invalid, which folds them into one
 * dispatcher-queued Update that reapplies arrow size, brushes, border, corners and content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Ixtelin.Installer.UI.IxtelinControls
{
    public enum PopupPositions
    {
        Bottom,
    }

    public enum PopupAlignments
    {
        Center,
    }

    public enum PopupOpenModes
    {
        /// <summary>
        /// Opens while the mouse is over the owner.
        /// </summary>
        MouseOver,

        /// <summary>
        /// Opens and closes with Popup.IsOpen.
        /// </summary>
        Manual,
    }

    public enum PopupCloseModes
    {
        ClickOutside,
    }

    internal interface IPopupPlugin
    {
        bool IsOpen { get; }

        /// <summary>
        /// Queues an update from the owner's attached properties.
        /// </summary>
        void Invalid();

        void Update();

        void Open();

        void Close();
    }

    /// <summary>
    /// Shows Popup.Content in a bubble below its owner, centred, with an arrow pointing at it.
    /// </summary>
    internal class UIElementPopupPlugin : IPopupPlugin
    {
        private readonly UIElement _owner;
        private readonly System.Windows.Controls.Primitives.Popup _popup;
        private readonly Polygon _arrow;
        private readonly Border _border;
        /// <summary>
        /// True while an Update is queued on the dispatcher; Update clears it.
        /// </summary>
        private bool _isNeedUpdate;

        public UIElementPopupPlugin(UIElement owner)
        {
            _owner = owner;
            _arrow = new Polygon() { HorizontalAlignment = HorizontalAlignment.Center };
            _border = new Border();
            var panel = new StackPanel();
            panel.Children.Add(_arrow);
            panel.Children.Add(_border);
            // With Custom placement, WPF asks PlacePopup for positions; AllowsTransparency lets
            // the rounded corners and the area beside the arrow show through.
            _popup = new System.Windows.Controls.Primitives.Popup()
            {
                PlacementTarget = owner,
                Placement = PlacementMode.Custom,
                CustomPopupPlacementCallback = PlacePopup,
                AllowsTransparency = true,
                Child = panel
            };
            // The bubble is outside the owner's tree, so it takes the owner's DataContext.
            if (owner is FrameworkElement element)
            {
                _popup.SetBinding(FrameworkElement.DataContextProperty, new Binding(nameof(FrameworkElement.DataContext)) { Source = element });
            }
            // Catches closings that Close did not start, such as a click outside when StaysOpen is
            // false, so the owner's IsOpen goes back to false.
            _popup.Closed += (s, e) => Popup.SetIsOpenCurrentValue(_owner, false);
            // Any element in the content can raise Popup.ClosePopupEvent, which bubbles up to the
            // border and closes the bubble.
            _border.AddHandler(Popup.ClosePopupEvent, new RoutedEventHandler((s, e) => Close()));
            _owner.MouseEnter += (s, e) =>
            {
                if (Popup.GetOpenMode(_owner) == PopupOpenModes.MouseOver)
                    Open();
            };
            _owner.MouseLeave += (s, e) =>
            {
                // Moving the mouse from the owner onto the bubble keeps it open.
                if (Popup.GetOpenMode(_owner) == PopupOpenModes.MouseOver && !_popup.IsMouseOver)
                    Close();
            };
        }

        public bool IsOpen => _popup.IsOpen;

        public void Invalid()
        {
            // Several attached values set in one pass lead to a single Update.
            if (_isNeedUpdate)
            {
                return;
            }
            _isNeedUpdate = true;
            // Update runs after the current work on the UI thread, by which time values set
            // together are all in place.
            _owner.Dispatcher.BeginInvoke(new Action(Update));
        }

        public void Update()
        {
            _isNeedUpdate = false;
            var arrowWidth = Popup.GetArrowWidth(_owner);
            var arrowHeight = Popup.GetArrowHeight(_owner);
            // An upward triangle with its apex at mid width: width 16 and height 8 give (0,8),
            // (8,0), (16,8).
            _arrow.Points = new PointCollection() { new Point(0, arrowHeight), new Point(arrowWidth / 2, 0), new Point(arrowWidth, arrowHeight) };
            _arrow.Fill = Popup.GetBackground(_owner);
            _border.Background = Popup.GetBackground(_owner);
            _border.BorderBrush = Popup.GetBorderBrush(_owner);
            _border.BorderThickness = new Thickness(Popup.GetBorderThickness(_owner));
            _border.CornerRadius = new CornerRadius(Popup.GetCornerRadius(_owner));
            // Reassigns only when the content changed, so a repeated Update leaves the existing
            // child in place.
            if (!ReferenceEquals(_border.Child, Popup.GetContent(_owner)))
            {
                _border.Child = Popup.GetContent(_owner);
            }
            // Clicking outside closes the bubble; while the mouse drives it, it closes on leave.
            _popup.StaysOpen = Popup.GetOpenMode(_owner) == PopupOpenModes.MouseOver;

            if (DesignerHelper.IsDesignMode)
            {
                // In the designer, DesignModeIsOpen alone decides whether the bubble shows.
                _popup.IsOpen = Popup.GetDesignModeIsOpen(_owner);
            }
        }

        public void Open()
        {
            // Applies any queued change before the popup appears.
            Update();
            _popup.IsOpen = true;
            if (Popup.GetIsEnableAnimation(_owner))
            {
                _popup.Child.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, new Duration(Popup.GetOpenDuring(_owner))));
            }
            Popup.SetIsOpenCurrentValue(_owner, true);
        }

        public void Close()
        {
            _popup.IsOpen = false;
            Popup.SetIsOpenCurrentValue(_owner, false);
        }

        /// <summary>
        /// Below the owner and centred on it; with IsAutoAdjustForEdge, above it when there is no
        /// room below.
        /// </summary>
        private CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset)
        {
            // Centres the bubble on the owner: an owner 100 wide, a bubble 60 wide and LeftOffset
            // 0 give x = 20.
            var x = (targetSize.Width - popupSize.Width) / 2 + Popup.GetLeftOffset(_owner);
            var top = Popup.GetTopOffset(_owner);
            var below = new CustomPopupPlacement(new Point(x, targetSize.Height + top), PopupPrimaryAxis.Horizontal);
            if (!Popup.GetIsAutoAdjustForEdge(_owner))
            {
                return new[] { below };
            }
            // WPF tries the placements in order; the fallback puts the bubble's bottom TopOffset
            // above the owner's top.
            return new[] { below, new CustomPopupPlacement(new Point(x, -popupSize.Height - top), PopupPrimaryAxis.Horizontal) };
        }
    }
}
