/*
 * Shows queued notifications in a vertical panel, adding one at a time while at least 77 of 618
 * units of height are free. It removes the oldest notification once it has been fully shown for
 * five seconds. Two async loops drive this, and each is guarded by a flag so only one copy runs.
 * The display loop starts the removal loop after every slide-in, and the removal loop restarts the
 * display loop after every removal so the freed space gets filled.
 */
#pragma warning disable CA2007

using Ixtelin.Installer.UI.ViewModel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ixtelin.Installer.UI.View
{
    public partial class TransientNotificationHostControl
    {
        private readonly Queue<TransientNotificationViewModel> _preDisplayQueue = new Queue<TransientNotificationViewModel>();
        private bool _preDisplayQueueIsInProcessing = false;
        private bool _removeIsInProcessing = false;

        private const double AvailableHeight = 618;
        private const double ItemHeight = 77;
        private const double ItemDisplaySeconds = 5;

        public TransientNotificationHostControl()
        {
            InitializeComponent();
        }

        public void Push(Uri iconUri, string content)
        {
            _preDisplayQueue.Enqueue(new TransientNotificationViewModel { IconUri = iconUri, Content = content });
            ProcessPreDisplayQueue();
        }

        public void Push(UIElement iconControl, string content)
        {
            _preDisplayQueue.Enqueue(new TransientNotificationViewModel { IconControl = iconControl, Content = content });
            ProcessPreDisplayQueue();
        }

        private async void ProcessPreDisplayQueue()
        {
            if (_preDisplayQueueIsInProcessing)
            {
                return;
            }

            _preDisplayQueueIsInProcessing = true;

            while (_preDisplayQueue.Count > 0)
            {
                var displayedHeight = CalculateDisplayedNotificationsTotalHeight();
                var availableHeight = AvailableHeight - displayedHeight;

                // Example: with eight 77-high items shown, 618 - 616 leaves 2, so the loop stops
                // and the rest stay queued until a removal frees space.
                if (availableHeight < ItemHeight)
                {
                    break;
                }

                var item = _preDisplayQueue.Dequeue();
                var control = new TransientNotificationControl { DataContext = item };
                ItemsPanel.Children.Add(control);
                // Each item finishes its slide-in before the next one is added, so notifications
                // appear one after another.
                await control.DisplayAsync();

                ProcessRemove();
            }

            _preDisplayQueueIsInProcessing = false;
        }

        private async void ProcessRemove()
        {
            if (_removeIsInProcessing)
            {
                return;
            }

            _removeIsInProcessing = true;

            while (ItemsPanel.Children.Count > 0)
            {
                var ctrl = ItemsPanel.Children[0] as TransientNotificationControl;

                // A control with no height yet is dropped at once instead of waited on.
                if (ctrl != null && ctrl.ActualHeight > 0)
                {
                    // The wait counts from when the slide-in finished: an item shown for 2 seconds
                    // leaves 3 to wait, and a control that never finished sliding in reports 0 and
                    // waits the full 5.
                    var waitTime = ItemDisplaySeconds - ctrl.DisplaySeconds;
                    if (waitTime > 0)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(waitTime));
                    }

                    // The whole panel slides up by the item's height, then the item is removed and
                    // the offset reset to 0, because the remaining items have moved up in layout
                    // by that same height.
                    await DoItemsPanelSlideAnimationAsync(-ctrl.ActualHeight);
                    ItemsPanel.Children.Remove(ctrl);
                    ItemsPanelTransform.SetCurrentValue(TranslateTransform.YProperty, 0.0);

                    // A one-second pause between removals makes several expired items leave one by
                    // one.
                    await Task.Delay(1000);
                }
                else
                {
                    ItemsPanel.Children.RemoveAt(0);
                }

                // Space was freed, so queued items get a chance to show; the flag in
                // ProcessPreDisplayQueue stops this from starting a second display loop.
                ProcessPreDisplayQueue();
            }

            _removeIsInProcessing = false;
        }

        private Task DoItemsPanelSlideAnimationAsync(double y)
        {
            var tcs = new TaskCompletionSource<int>();
            var sb = new Storyboard();
            var doubleAnim = new DoubleAnimationUsingKeyFrames();
            var kf0 = new EasingDoubleKeyFrame(y, TimeSpan.FromSeconds(0.3), new CircleEase { EasingMode = EasingMode.EaseInOut });
            Storyboard.SetTargetProperty(doubleAnim, new PropertyPath("(0).(1)", RenderTransformProperty, TranslateTransform.YProperty));
            doubleAnim.KeyFrames.Add(kf0);
            sb.Children.Add(doubleAnim);
            sb.Completed += delegate (object? sender, EventArgs e)
            {
                tcs.TrySetResult(0);
            };
            ItemsPanel.BeginStoryboard(sb);
            return tcs.Task;
        }

        private double CalculateDisplayedNotificationsTotalHeight()
        {
            double totalHeight = 0;

            foreach (var item in ItemsPanel.Children)
            {
                if (item is FrameworkElement element)
                {
                    totalHeight += element.ActualHeight;
                }
            }

            return totalHeight;
        }
    }
}
