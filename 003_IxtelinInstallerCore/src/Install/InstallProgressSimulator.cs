/*
 * Reports a made-up install progress through the callback every 300 ms from a background task.
 * Each report moves the value a twentieth of the way toward 1.0. The reports stop once the value
 * reaches 0.9 or the token source is cancelled. Complete cancels the token source and reports 1.0.
 * Failed cancels it and reports nothing more.
 */
namespace Ixtelin.Installer.Core.Install
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    internal class InstallProgressSimulator: IDisposable
    {
        private readonly Action<double> _progressChangedAction;
        private readonly CancellationTokenSource _cts;
        private readonly object _lock = new object();

        public InstallProgressSimulator(Action<double> progressChangedAction)
        {
            _cts = new CancellationTokenSource();
            _progressChangedAction = progressChangedAction;
        }

        /// <summary>
        /// Returns to the caller as soon as the loop has been queued, so the ticks run on a pool
        /// thread while the caller goes on.
        /// </summary>
        public async void Start()
        {
            if (_progressChangedAction == null) { return; }
            await Task.Run(() =>
            {
                double progress = 0.0;

                while (true)
                {
                    try
                    {
                        Thread.Sleep(300);
                    }
                    catch
                    {
                        break;
                    }

                    // The check and the report share a lock with Complete, so no tick lands after
                    // Complete has reported 1.0.
                    lock (_lock)
                    {
                        if (_cts.IsCancellationRequested || progress >= 0.9)
                            break;

                        // The step shrinks as progress grows, so after n ticks progress is 1 −
                        // 0.95^n: 0.05, then 0.0975, then 0.142625. Tick 44 gives about 0.8954 and
                        // tick 45 gives about 0.9006, after which the next check stops the loop,
                        // roughly 13.5 s after Start.
                        var increase = (1.0 - progress) / 20;

                        progress += increase;

                        _progressChangedAction?.Invoke(progress);
                    }
                }
            });
        }

        public void Complete()
        {
            lock (_lock)
            {
                _cts.Cancel();
                _progressChangedAction?.Invoke(1.0);
            }
        }

        public void Failed()
        {
            // Stops further ticks without the final 1.0 report.
            _cts.Cancel();
        }

        public void Dispose()
        {
            // Cancels only if Complete or Failed has not already done so.
            if (!_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
            _cts.Dispose();
        }
    }
}
