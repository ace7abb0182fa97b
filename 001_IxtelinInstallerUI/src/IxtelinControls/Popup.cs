/*
 * Attached properties let any WPF element host a popup, covering its content, arrow size,
 * placement, border, background, timing and open and close modes. Every value is stored on the
 * host element itself. Setting Content creates one UIElementPopupPlugin per UIElement and stores
 * it in an internal attached property. Later changes to look or placement call Invalid so that
 * stored plugin is told to refresh. The static Open, Close, IsOpen, Update and Invalid helpers all
 * look up that stored plugin, and they do nothing (or report closed) when the host is not a
 * UIElement or has never had Content set. IsOpen drives the plugin only in Manual open mode, while
 * the IsOpenChanged and ClosePopup routed events bubble up from the host and from marked buttons
 * and hyperlinks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ixtelin.Installer.UI.IxtelinControls
{
    /// <summary>
    /// Holds no instance state, so all per-popup data, including the plugin object, lives in
    /// attached properties on each host element.
    /// </summary>
    public static class Popup
    {
        #region Content
        /// <summary>
        /// The change callback of this property is the only place a plugin gets created. A host
        /// that never receives Content has no plugin, so its other property changes are stored but
        /// never acted on.
        /// </summary>
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.RegisterAttached("Content", typeof(UIElement), typeof(Popup), new PropertyMetadata(null, ContentChanged));

        public static UIElement GetContent(DependencyObject obj)
        {
            // The as cast yields null when nothing is set, rather than throwing.
            return obj.GetValue(ContentProperty) as UIElement;
        }

        public static void SetContent(DependencyObject obj, UIElement value)
        {
            obj.SetValue(ContentProperty, value);
        }

        /// <summary>
        /// Creation must come before Invalid, because Invalid only finds a plugin that is already
        /// stored. With the order reversed, the first Content assignment would invalidate nothing.
        /// Setting Content back to null still keeps, or creates, a plugin, since CreatePlugin
        /// ignores the new value.
        /// </summary>
        private static void ContentChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            CreatePlugin(obj);
            Invalid(obj);
        }
        #endregion

        #region ArrowWidth
        /// <summary>
        /// Defaults to 16, with ArrowHeight defaulting to 8. A change only triggers Invalid, which
        /// is skipped while no plugin exists. Values set before Content are not lost: they stay on
        /// the element, and Content's callback invalidates the plugin once it has been created.
        /// </summary>
        public static readonly DependencyProperty ArrowWidthProperty =
            DependencyProperty.RegisterAttached("ArrowWidth", typeof(double), typeof(Popup), new PropertyMetadata(16.0, ArrowWidthChanged));

        public static double GetArrowWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(ArrowWidthProperty);
        }

        public static void SetArrowWidth(DependencyObject obj, double value)
        {
            obj.SetValue(ArrowWidthProperty, value);
        }

        private static void ArrowWidthChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region ArrowHeight
        /// <summary>
        /// Defaults to 8 and follows the same rule as ArrowWidth: the value waits on the element
        /// until a plugin exists to be invalidated.
        /// </summary>
        public static readonly DependencyProperty ArrowHeightProperty =
            DependencyProperty.RegisterAttached("ArrowHeight", typeof(double), typeof(Popup), new PropertyMetadata(8.0, ArrowHeightChanged));

        public static double GetArrowHeight(DependencyObject obj)
        {
            return (double)obj.GetValue(ArrowHeightProperty);
        }

        public static void SetArrowHeight(DependencyObject obj, double value)
        {
            obj.SetValue(ArrowHeightProperty, value);
        }

        private static void ArrowHeightChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Position
        /// <summary>
        /// Defaults to Bottom. Changing it invalidates an existing plugin so the new side can take
        /// effect.
        /// </summary>
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.RegisterAttached("Position", typeof(PopupPositions), typeof(Popup), new PropertyMetadata(PopupPositions.Bottom, PositionChanged));

        public static PopupPositions GetPosition(DependencyObject obj)
        {
            return (PopupPositions)obj.GetValue(PositionProperty);
        }

        public static void SetPosition(DependencyObject obj, PopupPositions value)
        {
            obj.SetValue(PositionProperty, value);
        }

        private static void PositionChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Aligment
        /// <summary>
        /// Defaults to Center and, like Position, only invalidates an existing plugin when it
        /// changes.
        /// </summary>
        public static readonly DependencyProperty AlignmentProperty =
            DependencyProperty.RegisterAttached("Alignment", typeof(PopupAlignments), typeof(Popup), new PropertyMetadata(PopupAlignments.Center, AlignmentChanged));

        public static PopupAlignments GetAlignment(DependencyObject obj)
        {
            return (PopupAlignments)obj.GetValue(AlignmentProperty);
        }

        public static void SetAlignment(DependencyObject obj, PopupAlignments value)
        {
            obj.SetValue(AlignmentProperty, value);
        }

        private static void AlignmentChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region LeftOffset
        /// <summary>
        /// Both offsets default to 0.0. A change to either one invalidates an existing plugin.
        /// </summary>
        public static readonly DependencyProperty LeftOffsetProperty =
            DependencyProperty.RegisterAttached("LeftOffset", typeof(double), typeof(Popup), new PropertyMetadata(0.0, LeftOffsetChanged));

        public static double GetLeftOffset(DependencyObject obj)
        {
            return (double)obj.GetValue(LeftOffsetProperty);
        }

        public static void SetLeftOffset(DependencyObject obj, double value)
        {
            obj.SetValue(LeftOffsetProperty, value);
        }

        private static void LeftOffsetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region TopOffset
        public static readonly DependencyProperty TopOffsetProperty =
            DependencyProperty.RegisterAttached("TopOffset", typeof(double), typeof(Popup), new PropertyMetadata(0.0, TopOffsetChanged));

        public static double GetTopOffset(DependencyObject obj)
        {
            return (double)obj.GetValue(TopOffsetProperty);
        }

        public static void SetTopOffset(DependencyObject obj, double value)
        {
            obj.SetValue(TopOffsetProperty, value);
        }

        private static void TopOffsetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region IsAutoAdjustForEdge
        /// <summary>
        /// Defaults to true. Toggling it invalidates the plugin like the other placement values.
        /// </summary>
        public static readonly DependencyProperty IsAutoAdjustForEdgeProperty =
            DependencyProperty.RegisterAttached("IsAutoAdjustForEdge", typeof(bool), typeof(Popup), new PropertyMetadata(true, IsAutoAdjustForEdgeChanged));

        public static bool GetIsAutoAdjustForEdge(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsAutoAdjustForEdgeProperty);
        }

        public static void SetIsAutoAdjustForEdge(DependencyObject obj, bool value)
        {
            obj.SetValue(IsAutoAdjustForEdgeProperty, value);
        }

        private static void IsAutoAdjustForEdgeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region BorderBrush
        /// <summary>
        /// Defaults to the shared Brushes.Black instance. The getter's as cast returns null if
        /// nothing usable is stored.
        /// </summary>
        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.RegisterAttached("BorderBrush", typeof(Brush), typeof(Popup), new PropertyMetadata(Brushes.Black, BorderBrushChanged));

        public static Brush GetBorderBrush(DependencyObject obj)
        {
            return obj.GetValue(BorderBrushProperty) as Brush;
        }

        public static void SetBorderBrush(DependencyObject obj, Brush value)
        {
            obj.SetValue(BorderBrushProperty, value);
        }

        private static void BorderBrushChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region BorderThickness
        /// <summary>
        /// Defaults to 1.0, while CornerRadius defaults to 0.0. A change to either invalidates an
        /// existing plugin.
        /// </summary>
        public static readonly DependencyProperty BorderThicknessProperty =
            DependencyProperty.RegisterAttached("BorderThickness", typeof(double), typeof(Popup), new PropertyMetadata(1.0, BorderThicknessChanged));

        public static double GetBorderThickness(DependencyObject obj)
        {
            return (double)obj.GetValue(BorderThicknessProperty);
        }

        public static void SetBorderThickness(DependencyObject obj, double value)
        {
            obj.SetValue(BorderThicknessProperty, value);
        }

        private static void BorderThicknessChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region CornerRadius
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof(double), typeof(Popup), new PropertyMetadata(0.0, CornerRadiusChanged));

        public static double GetCornerRadius(DependencyObject obj)
        {
            return (double)obj.GetValue(CornerRadiusProperty);
        }

        public static void SetCornerRadius(DependencyObject obj, double value)
        {
            obj.SetValue(CornerRadiusProperty, value);
        }

        private static void CornerRadiusChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Background
        /// <summary>
        /// Defaults to the shared Brushes.White instance.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.RegisterAttached("Background", typeof(Brush), typeof(Popup), new PropertyMetadata(Brushes.White, BackgroundChanged));

        public static Brush GetBackground(DependencyObject obj)
        {
            return obj.GetValue(BackgroundProperty) as Brush;
        }

        public static void SetBackground(DependencyObject obj, Brush value)
        {
            obj.SetValue(BackgroundProperty, value);
        }

        private static void BackgroundChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region OpenDuring
        /// <summary>
        /// Defaults to 400 milliseconds. Unlike the look properties, changing this value does not
        /// call Invalid.
        /// </summary>
        public static readonly DependencyProperty OpenDuringProperty =
            DependencyProperty.RegisterAttached("OpenDuring", typeof(TimeSpan), typeof(Popup), new PropertyMetadata(TimeSpan.FromMilliseconds(400), OpenDuringChanged));

        public static TimeSpan GetOpenDuring(DependencyObject obj)
        {
            return (TimeSpan)obj.GetValue(OpenDuringProperty);
        }

        public static void SetOpenDuring(DependencyObject obj, TimeSpan value)
        {
            obj.SetValue(OpenDuringProperty, value);
        }

        private static void OpenDuringChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        #region OpenMode
        /// <summary>
        /// Defaults to MouseOver. Only Manual lets changes to IsOpen open or close the plugin
        /// directly, as IsOpenChanged shows.
        /// </summary>
        public static readonly DependencyProperty OpenModeProperty =
            DependencyProperty.RegisterAttached("OpenMode", typeof(PopupOpenModes), typeof(Popup), new PropertyMetadata(PopupOpenModes.MouseOver, OpenModeChanged));

        public static PopupOpenModes GetOpenMode(DependencyObject obj)
        {
            return (PopupOpenModes)obj.GetValue(OpenModeProperty);
        }

        public static void SetOpenMode(DependencyObject obj, PopupOpenModes value)
        {
            obj.SetValue(OpenModeProperty, value);
        }

        private static void OpenModeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        #region CloseMode
        /// <summary>
        /// Defaults to ClickOutside. A change here triggers no plugin call.
        /// </summary>
        public static readonly DependencyProperty CloseModeProperty =
            DependencyProperty.RegisterAttached("CloseMode", typeof(PopupCloseModes), typeof(Popup), new PropertyMetadata(PopupCloseModes.ClickOutside, OnCloseModeChanged));

        public static PopupCloseModes GetCloseMode(DependencyObject obj)
        {
            return (PopupCloseModes)obj.GetValue(CloseModeProperty);
        }

        public static void SetCloseMode(DependencyObject obj, PopupCloseModes value)
        {
            obj.SetValue(CloseModeProperty, value);
        }

        private static void OnCloseModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        #region IsOpen
        /// <summary>
        /// Defaults to false. The change callback raises IsOpenChangedEvent and, in Manual mode,
        /// also opens or closes the plugin.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.RegisterAttached("IsOpen", typeof(bool), typeof(Popup), new PropertyMetadata(false, IsOpenChanged));
        /// <summary>
        /// Bubbles from the host element, so an ancestor can observe any popup below it with one
        /// handler.
        /// </summary>
        public static readonly RoutedEvent IsOpenChangedEvent =
            EventManager.RegisterRoutedEvent("IsOpenChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Popup));

        public static bool GetIsOpen(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsOpenProperty);
        }

        public static void SetIsOpen(DependencyObject obj, bool value)
        {
            obj.SetValue(IsOpenProperty, value);
        }

        /// <summary>
        /// SetCurrentValue changes the effective value without replacing a local value or binding.
        /// A binding on IsOpen therefore survives when code opens or closes the popup through this
        /// method.
        /// </summary>
        public static void SetIsOpenCurrentValue(DependencyObject obj, bool value)
        {
            obj.SetCurrentValue(IsOpenProperty, value);
        }

        /// <summary>
        /// Example: in Manual mode, a change from false to true finds no open plugin, calls Open,
        /// then raises the event carrying true. In MouseOver mode the same change skips Open and
        /// only raises the event. If Content was never set, Open finds no plugin and does nothing,
        /// yet the event still reports true.
        /// </summary>
        private static void IsOpenChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (GetOpenMode(obj) == PopupOpenModes.Manual && !DesignerHelper.IsDesignMode)
            {
                if ((bool)e.NewValue)
                {
                    // The IsOpen guard avoids calling Open on a plugin that already reports itself
                    // open. The Close branch below is guarded the same way.
                    if (!IsOpen(obj))
                        Open(obj);
                }
                else
                {
                    if (IsOpen(obj))
                        Close(obj);
                }
            }

            // Runs in every open mode, but not in design mode. In Manual mode this happens after
            // the plugin has been opened or closed.
            if (!DesignerHelper.IsDesignMode)
            {
                IsOpenChangedEventArgs ipc = new IsOpenChangedEventArgs((bool)e.NewValue, Popup.IsOpenChangedEvent);
                // Only UIElement and ContentElement can raise routed events. For any other
                // DependencyObject the change is stored silently.
                if (obj is UIElement)
                {
                    (obj as UIElement).RaiseEvent(ipc);
                }
                else if (obj is ContentElement)
                {
                    (obj as ContentElement).RaiseEvent(ipc);
                }
            }           
        }
        #endregion

        #region DesignModeIsOpen

        /// <summary>
        /// Defaults to false. A change invalidates the plugin instead of calling Open or Close.
        /// </summary>
        public static readonly DependencyProperty DesignModeIsOpenProperty =
            DependencyProperty.RegisterAttached("DesignModeIsOpen", typeof(bool), typeof(Popup), new PropertyMetadata(false, DesignModeIsOpenChanged));

        public static bool GetDesignModeIsOpen(DependencyObject obj)
        {
            return (bool)obj.GetValue(DesignModeIsOpenProperty);
        }

        public static void SetDesignModeIsOpen(DependencyObject obj, bool value)
        {
            obj.SetValue(DesignModeIsOpenProperty, value);
        }

        private static void DesignModeIsOpenChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region IsEnableAnimation

        /// <summary>
        /// Defaults to true. Changing it does not invalidate the plugin.
        /// </summary>
        public static readonly DependencyProperty IsEnableAnimationProperty =
            DependencyProperty.RegisterAttached("IsEnableAnimation", typeof(bool), typeof(Popup), new PropertyMetadata(true, OnIsEnableAnimationChanged));

        public static bool GetIsEnableAnimation(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnableAnimationProperty);
        }

        public static void SetIsEnableAnimation(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnableAnimationProperty, value);
        }

        private static void OnIsEnableAnimationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        #region plugin

        /// <summary>
        /// Internal storage that keeps the plugin attached to its host, so each element owns at
        /// most one plugin at a time.
        /// </summary>
        internal static readonly DependencyProperty UIElementPluginProperty =
            DependencyProperty.RegisterAttached("UIElementPlugin", typeof(UIElementPopupPlugin), typeof(Popup), new PropertyMetadata(null, UIElementPluginChanged));

        /// <summary>
        /// Lazy creation means repeated Content changes reuse the first plugin instead of building
        /// a new one each time. The plugin receives the host element in its constructor.
        /// </summary>
        internal static UIElementPopupPlugin GetOrCreateUIElementPlugin(UIElement obj)
        {
            var ret = GetUIElementPlugin(obj);
            if (ret == null)
            {
                ret = new UIElementPopupPlugin(obj);
                SetUIElementPlugin(obj, ret);
            }
            return ret;
        }

        internal static UIElementPopupPlugin GetUIElementPlugin(UIElement obj)
        {
            return obj.GetValue(UIElementPluginProperty) as UIElementPopupPlugin;
        }

        internal static void SetUIElementPlugin(UIElement obj, UIElementPopupPlugin value)
        {
            obj.SetValue(UIElementPluginProperty, value);
        }

        private static void UIElementPluginChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        #region EnableClosePopup

        /// <summary>
        /// Defaults to false. Only a ButtonBase or a Hyperlink reacts to it; setting it on other
        /// types does nothing.
        /// </summary>
        public static readonly DependencyProperty EnableClosePopupProperty =
            DependencyProperty.RegisterAttached("EnableClosePopup", typeof(bool), typeof(Popup), new PropertyMetadata(false, EnableClosePopupChanged));
        public static readonly RoutedEvent ClosePopupEvent =
            EventManager.RegisterRoutedEvent("ClosePopup", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Popup));

        public static bool GetEnableClosePopup(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableClosePopupProperty);
        }

        public static void SetEnableClosePopup(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableClosePopupProperty, value);
        }

        /// <summary>
        /// The callback fires only when the value actually changes. Setting true twice therefore
        /// subscribes once, and a move from true to false removes that single handler.
        /// </summary>
        private static void EnableClosePopupChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                if (obj is System.Windows.Controls.Primitives.ButtonBase)
                {
                    (obj as System.Windows.Controls.Primitives.ButtonBase).Click += EnableClosePopup_Click;
                }
                else if (obj is System.Windows.Documents.Hyperlink)
                {
                    (obj as System.Windows.Documents.Hyperlink).Click += EnableClosePopup_Click;
                }
            }
            else
            {
                if (obj is System.Windows.Controls.Primitives.ButtonBase)
                {
                    (obj as System.Windows.Controls.Primitives.ButtonBase).Click -= EnableClosePopup_Click;
                }
                else if (obj is System.Windows.Documents.Hyperlink)
                {
                    (obj as System.Windows.Documents.Hyperlink).Click -= EnableClosePopup_Click;
                }
            }         
        }

        /// <summary>
        /// Builds new event args on each click and raises ClosePopupEvent from the clicked element.
        /// The event then bubbles to any ancestor that listens for it.
        /// </summary>
        private static void EnableClosePopup_Click(object sender, RoutedEventArgs e)
        {
            RoutedEventArgs ipc = new RoutedEventArgs(Popup.ClosePopupEvent);

            if (sender is System.Windows.Controls.Primitives.ButtonBase)
            {
                (sender as System.Windows.Controls.Primitives.ButtonBase).RaiseEvent(ipc);
            }
            else if (sender is System.Windows.Documents.Hyperlink)
            {
                (sender as System.Windows.Documents.Hyperlink).RaiseEvent(ipc);
            }
        }
        #endregion


        /// <summary>
        /// Non-UIElement hosts are skipped, so a ContentElement never gets a plugin.
        /// </summary>
        internal static void CreatePlugin(DependencyObject obj)
        {
            if (obj is UIElement)
            {
                GetOrCreateUIElementPlugin(obj as UIElement);
            }
        }

        /// <summary>
        /// Forwards to the stored plugin's Invalid. It is a no-op when the host is not a UIElement
        /// or has no plugin yet.
        /// </summary>
        public static void Invalid(DependencyObject obj)
        {
            IPopupPlugin plugin = null;
            if (obj is UIElement)
            {
                plugin = GetUIElementPlugin(obj as UIElement);
            }

            if (plugin != null)
                plugin.Invalid();
        }

        /// <summary>
        /// Forwards to the plugin's Update under the same lookup rule. No property change in this
        /// class calls it.
        /// </summary>
        public static void Update(DependencyObject obj)
        {
            IPopupPlugin plugin = null;
            if (obj is UIElement)
            {
                plugin = GetUIElementPlugin(obj as UIElement);
            }

            if (plugin != null)
                plugin.Update();
        }

        /// <summary>
        /// Reports the plugin's own state, not the IsOpen attached property. It returns false
        /// whenever no plugin is stored, even if that property is true.
        /// </summary>
        public static bool IsOpen(DependencyObject obj)
        {
            IPopupPlugin plugin = null;
            if (obj is UIElement)
            {
                plugin = GetUIElementPlugin(obj as UIElement);
            }

            return plugin != null && plugin.IsOpen;
        }

        /// <summary>
        /// Does nothing without a plugin, so calling it before Content is set has no effect.
        /// </summary>
        public static void Open(DependencyObject obj)
        {
            IPopupPlugin plugin = null;
            if (obj is UIElement)
            {
                plugin = GetUIElementPlugin(obj as UIElement);
            }

            if (plugin != null)
                plugin.Open();
        }

        /// <summary>
        /// Mirrors Open: without a stored plugin the call returns quietly.
        /// </summary>
        public static void Close(DependencyObject obj)
        {
            IPopupPlugin plugin = null;
            if (obj is UIElement)
            {
                plugin = GetUIElementPlugin(obj as UIElement);
            }

            if (plugin != null)
                plugin.Close();
        }
    }
}
