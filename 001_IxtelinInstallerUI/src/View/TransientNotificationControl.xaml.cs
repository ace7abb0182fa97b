/*
 * Slides a notification into place by animating its root panel's translate Y to 0, then records
 * when that finished so the host can tell how long the notification has been fully shown.
 */
#pragma warning disable CA2007

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ixtelin.Installer.UI.View
{
    public partial class TransientNotificationControl
    {
        public TransientNotificationControl()
        {
            InitializeComponent();
        }

        public DateTime DisplayCompleteTime { get; private set; }

        public double DisplaySeconds
        {
            get
            {
                // MinValue means the slide-in has not finished yet, so no display time has passed.
                if (DisplayCompleteTime == DateTime.MinValue)
                {
                    return 0;
                }
                return (DateTime.Now - DisplayCompleteTime).TotalSeconds;
            }
        }

        public Task DisplayAsync()
        {
            var tcs = new TaskCompletionSource<int>();
            var sb = new Storyboard();
            var doubleAnim = new DoubleAnimationUsingKeyFrames();
            var kf0 = new EasingDoubleKeyFrame(0, TimeSpan.FromSeconds(0.3), new CircleEase { EasingMode = EasingMode.EaseInOut });
            // The path resolves to RenderTransform as a TranslateTransform and then its Y; the
            // animation runs from the current Y to 0 over 0.3 seconds.
            Storyboard.SetTargetProperty(doubleAnim, new PropertyPath("(0).(1)", RenderTransformProperty, TranslateTransform.YProperty));
            doubleAnim.KeyFrames.Add(kf0);
            sb.Children.Add(doubleAnim);
            sb.Completed += delegate (object? sender, EventArgs e)
            {
                DisplayCompleteTime = DateTime.Now;
                tcs.TrySetResult(0);
            };
            RootPanel.BeginStoryboard(sb);
            return tcs.Task;
        }
    }
}
