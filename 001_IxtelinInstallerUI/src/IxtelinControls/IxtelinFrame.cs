/*
 * Hosts one page at a time as its Content and keeps a history list with a current index. Navigate
 * builds the page through CreatePageDelegate, drops any forward entries and appends the new one.
 * Back and Forward only move the index over existing entries, so they reuse the stored page
 * objects. Every change passes through Show, which raises PageLeave, swaps Content, can animate,
 * and then raises PageEnter with the entry's parameter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ixtelin.Installer.UI.IxtelinControls
{
    public enum IxtelinFrameTransitionDirections
    {
        Forward,
        Back,
    }

    /// <summary>
    /// One page shown by the frame, with the parameter it was shown with.
    /// </summary>
    public class IxtelinFrameHistoryEntry
    {
        public Type PageType { get; set; }

        public object Parameter { get; set; }

        /// <summary>
        /// Created once in Navigate and reused when Back or Forward returns to this entry; it is
        /// null when no CreatePageDelegate is set.
        /// </summary>
        public object Page { get; set; }
    }

    public class IxtelinFramePageEnterEventArgs : EventArgs
    {
        public IxtelinFramePageEnterEventArgs(object page, object parameter)
        {
            Page = page;
            Parameter = parameter;
        }

        public object Page { get; }

        public object Parameter { get; }
    }

    public class IxtelinFramePageLeaveEventArgs : EventArgs
    {
        public IxtelinFramePageLeaveEventArgs(object page)
        {
            Page = page;
        }

        public object Page { get; }
    }

    public delegate object IxtelinFrameCreatePageDelegate(Type pageType, object parameter);

    public delegate void IxtelinFrameChangePageParameterDelegate(object page, object parameter);

    /// <summary>
    /// Shows one page at a time, with a history to go back and forward in. Pages are built by
    /// CreatePageDelegate; a page sliding in comes from the right going forward and from the left
    /// going back.
    /// </summary>
    public class IxtelinFrame : ContentControl
    {
        private static readonly Duration TransitionDuration = new Duration(TimeSpan.FromMilliseconds(250));
        private readonly List<IxtelinFrameHistoryEntry> _history = new List<IxtelinFrameHistoryEntry>();
        /// <summary>
        /// -1 while the history is empty; otherwise the position of the shown entry in _history.
        /// </summary>
        private int _currentIndex = -1;

        public event EventHandler<IxtelinFramePageEnterEventArgs> PageEnter;
        public event EventHandler<IxtelinFramePageLeaveEventArgs> PageLeave;

        public IxtelinFrameCreatePageDelegate CreatePageDelegate { get; set; }

        public IxtelinFrameChangePageParameterDelegate ChangeCurrentPageParameterDelegate { get; set; }

        /// <summary>
        /// Null before the first navigation.
        /// </summary>
        public IxtelinFrameHistoryEntry CurrentHistoryEntry => _currentIndex >= 0 ? _history[_currentIndex] : null;

        /// <summary>
        /// Shows a new page; the pages forward of the current one leave the history.
        /// </summary>
        public void Navigate(Type pageType, object parameter, IxtelinFrameTransitionDirections direction, bool useAnimation)
        {
            var entry = new IxtelinFrameHistoryEntry()
            {
                PageType = pageType,
                Parameter = parameter,
                Page = CreatePageDelegate?.Invoke(pageType, parameter)
            };
            // Drops the entries after the current one. Example: history A,B,C with index 0 becomes
            // A when navigating to D, through RemoveRange(1, 2), then A,D with index 1. On an
            // empty history this is RemoveRange(0, 0) and removes nothing.
            _history.RemoveRange(_currentIndex + 1, _history.Count - _currentIndex - 1);
            _history.Add(entry);
            _currentIndex = _history.Count - 1;
            Show(entry, direction, useAnimation);
        }

        public void Forward(bool useAnimation)
        {
            // At the newest entry nothing changes and no events are raised; Back likewise stops at
            // index 0.
            if (_currentIndex + 1 < _history.Count)
            {
                _currentIndex++;
                Show(_history[_currentIndex], IxtelinFrameTransitionDirections.Forward, useAnimation);
            }
        }

        public void Back(bool useAnimation)
        {
            if (_currentIndex > 0)
            {
                _currentIndex--;
                Show(_history[_currentIndex], IxtelinFrameTransitionDirections.Back, useAnimation);
            }
        }

        /// <summary>
        /// Hands the page being shown a new parameter, without navigating.
        /// </summary>
        public void ChangeCurrentPageParameter(object parameter)
        {
            var entry = CurrentHistoryEntry;
            if (entry == null)
            {
                return;
            }
            // Stored in the entry, so returning to this page later raises PageEnter with the new
            // parameter.
            entry.Parameter = parameter;
            ChangeCurrentPageParameterDelegate?.Invoke(entry.Page, parameter);
        }

        private void Show(IxtelinFrameHistoryEntry entry, IxtelinFrameTransitionDirections direction, bool useAnimation)
        {
            var previousPage = Content;
            // Content is null on the first navigation, so no PageLeave is raised then.
            if (previousPage != null)
            {
                PageLeave?.Invoke(this, new IxtelinFramePageLeaveEventArgs(previousPage));
            }

            Content = entry.Page;
            // Pages that are not UIElements are swapped without animation.
            if (useAnimation && entry.Page is UIElement element)
            {
                var transform = new TranslateTransform();
                element.RenderTransform = transform;
                // The page starts a fifth of the frame's width away and slides to 0: a 1000-wide
                // frame gives +200 going forward and -200 going back. Before layout, ActualWidth
                // is 0, so Math.Max gives an offset of 0.2.
                var from = (direction == IxtelinFrameTransitionDirections.Forward ? 1 : -1) * Math.Max(ActualWidth, 1) / 5;
                transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(from, 0, TransitionDuration) { EasingFunction = new CubicEase() });
                element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TransitionDuration));
            }

            // Raised after Content is set, while the animation is still running.
            PageEnter?.Invoke(this, new IxtelinFramePageEnterEventArgs(entry.Page, entry.Parameter));
        }
    }
}
