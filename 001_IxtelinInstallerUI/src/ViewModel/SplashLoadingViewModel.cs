/*
 * Drives the installer's splash screen. On activation it loads the server app manifest. When a
 * device is to be shown outside uninstall mode, it also downloads and starts the detect manager
 * and waits for the first connected device whose info can be fetched. OnActivated awaits all three
 * tasks together before calling Forward, which picks the next page from the startup options.
 * Manifest and detect manager failures show a server-unavailable popup that either retries or
 * sends an exit message; in uninstall mode a manifest failure switches to offline mode instead.
 * Device events, the wait and Forward share deviceInfo and the detection flags, guarded by a
 * static lock.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Error;
using Ixtelin.Installer.UI.Message;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.View;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;
using Ixtelin.Installer.Core.IxtelinException;

namespace Ixtelin.Installer.UI.ViewModel
{
    public class SplashLoadingViewModel : ObservableRecipient
    {
        #region Property

        private ILogger log { get; set; }

        private IInstallerHub installerHub { get; set; }

        private StartupOption startupOptions { get; }

        private ITopNavigationService navigationService { get; }

        private IDialogService dialogService { get; }

        private IPopupService errorPopupService { get; }

        public RelayCommand ForwardCommand { get; }

        /// <summary>
        /// Set in OnActivated; when the device path is skipped, the two device tasks become
        /// completed tasks, so Task.WhenAll does not wait on them.
        /// </summary>
        private Task loadManifestTask;

        private Task loadDetectManagerTask;

        private Task deviceDetectedTask;

        /// <summary>
        /// Created once in the constructor and never replaced, so a second activation finds it
        /// already finished and the device handler returns at once; it is completed by the first
        /// claimed device or cancelled through deviceArrivedEventCTS.
        /// </summary>
        private TaskCompletionSource<int> deviceDetectedEventTask;

        /// <summary>
        /// Static, so it serialises the detection checks across every instance of this view model,
        /// not just this one.
        /// </summary>
        private static object locker = new object(); 

        /// <summary>
        /// Read outside the lock for logging; set true only when the claimed device has a cached
        /// image or category file.
        /// </summary>
        private volatile bool isDeviceDetected = false;

        /// <summary>
        /// Buffers device info fetched by concurrent event handlers; the handler dequeues under the
        /// lock, so the item it takes may be one queued by another handler.
        /// </summary>
        private ConcurrentQueue<IxtelinDeviceInfo> deviceInfoList = new ConcurrentQueue<IxtelinDeviceInfo>();

        /// <summary>
        /// Handed to SplashDevicePage by Forward; still null if no device info arrived before the
        /// wait ended.
        /// </summary>
        private IxtelinDeviceInfo deviceInfo;

        private KinesisBigDataClient kinesisBigDataClient;

        /// <summary>
        /// Each download try in GetLatestDetectManager assigns a fresh source here.
        /// </summary>
        private CancellationTokenSource getLatestDetectManagerCTS = new CancellationTokenSource();

        /// <summary>
        /// Cancelling it cancels deviceDetectedEventTask through the callback that
        /// WaitForDeviceArrived registers.
        /// </summary>
        private CancellationTokenSource deviceArrivedEventCTS = new CancellationTokenSource();

        /// <summary>
        /// Its deadline starts counting when the view model is constructed, not when a device event
        /// arrives; WaitForDeviceArrived also cancels it once the wait ends, aborting pending
        /// GetDeviceInfoAsync calls.
        /// </summary>
        private CancellationTokenSource getDetectManagerCTS = new CancellationTokenSource(TimeSpan.FromSeconds(Config.LoadServerDetectManagerTimeout));

        public bool isDataLoaded = false;

        public bool IsDataLoaded
        {
            get
            {
                return this.isDataLoaded;
            }

            set
            {
                this.SetProperty(ref this.isDataLoaded, value);
            }
        }

        private bool showDeviceLayout = false;

        public bool ShowDeviceLayout
        {
            get { return showDeviceLayout; }
            set
            {
                this.SetProperty(ref this.showDeviceLayout, value);
            }
        }

        /// <summary>
        /// Becomes true only when a manifest fetch fails in uninstall mode; it is then passed to
        /// ScanAsync and mirrored into startupOptions.IsOfflineMode.
        /// </summary>
        private bool isOfflineModeForUninstall = false;

        #endregion Property

        public SplashLoadingViewModel(
            ILogger log,
            IInstallerHub installerHub,
            StartupOption startupOptions,
            ITopNavigationService navigationService,
            IDialogService dialogService,
            IPopupService errorPopupService,
            KinesisBigDataClient kinesisBigDataClient)
        {
            this.log = log;
            this.installerHub = installerHub;
            this.startupOptions = startupOptions;
            this.navigationService = navigationService;
            this.dialogService = dialogService;
            this.errorPopupService = errorPopupService;
            this.kinesisBigDataClient = kinesisBigDataClient;

            this.deviceDetectedEventTask = new TaskCompletionSource<int>();

            // The command reaches the same navigation as the automatic Forward at the end of
            // OnActivated.
            this.ForwardCommand = new RelayCommand(Forward);
        }

        #region LifeCycle

        /// <summary>
        /// The device event is subscribed before the tasks start, so a connection during loading is
        /// not missed; Forward runs only after all three tasks finish.
        /// </summary>
        protected override async void OnActivated()
        {
            base.OnActivated();
            log.LogInformation("activate SplashLoadingViewModel");

            if (startupOptions.ShowDevice)
            {
                ShowDeviceLayout = true;
            } else
            {
                ShowDeviceLayout = false;
            }

            // Lets an app exit request during loading be answered with this page's exit warning
            // popup.
            StrongReferenceMessenger.Default.Register<AppExitRequestMessage>(this, MessageHandler);

            installerHub.IxtelinDeviceConnected += InstallerHub_IxtelinDeviceConnected;

            loadManifestTask = GetLatestManifest();

            // Uninstall mode, or no device to show, skips the detect manager and the device wait
            // entirely.
            if (!startupOptions.IsUninstall && startupOptions.ShowDevice)
            {
                loadDetectManagerTask = GetLatestDetectManager();
                deviceDetectedTask = WaitForDeviceArrived();
            } else
            {
                log.LogInformation("do not load detect manager for uninstall mode");
                loadDetectManagerTask = Task.CompletedTask;
                deviceDetectedTask = Task.CompletedTask;
            }

            await Task.WhenAll(loadManifestTask, loadDetectManagerTask, deviceDetectedTask);

            Forward();
        }

        protected override void OnDeactivated()
        {
            log.LogInformation("leave SplashLoadingViewModel");

            StrongReferenceMessenger.Default.Unregister<AppExitRequestMessage>(this);

            // Unsubscribing here covers the timeout case, where the handler never removed itself.
            installerHub.IxtelinDeviceConnected -= InstallerHub_IxtelinDeviceConnected;

            base.OnDeactivated();
        }
        #endregion LifeCycle

        #region Events

        /// <summary>
        /// Retries the manifest fetch, with a fresh timeout each round, until it returns a
        /// non-empty app list, the popup returns true, or a failure in uninstall mode switches to
        /// offline mode. A null or empty list with no exception also brings up the popup. The scan
        /// afterwards runs in every case, including after an exit choice.
        /// </summary>
        private async Task GetLatestManifest()
        {
            // The loop condition shows the server-unavailable popup after every round that did not
            // break; false retries, while true has already sent the exit message and ends the
            // loop.
            do
            {
                try
                {

                    CancellationTokenSource cts = new CancellationTokenSource();
                    cts.CancelAfter(TimeSpan.FromSeconds(Config.LoadServerManifestTimeout));

                    var task = installerHub.GetServerAppsAsync(startupOptions, isOfflineModeForUninstall, startupOptions.Culture, cts.Token);
                    var apps = await task;
                    if (apps != null && apps.Count > 0)
                    {
                        if (!isOfflineModeForUninstall)
                        {
                            // Not awaited, so the startup event is sent in the background while
                            // loading continues.
                            SendBigData();
                        }
                        else
                        {
                            log.LogInformation("offline mode");
                        }
                        break;
                    }

                }
                catch (HttpRequestException hre)
                {
                    log.LogError(hre.ToString());

                    // Only uninstall mode can go on without a manifest; otherwise control falls to
                    // the popup in the loop condition.
                    if (startupOptions.IsUninstall)
                    {
                        log.LogError("failed to get manifest, is uninstall mode, skip");
                        startupOptions.IsOfflineMode = isOfflineModeForUninstall = true;
                        break;
                    }
                }
                catch (FetchManifestException fme)
                {
                    log.LogError(fme.ToString());

                    if (startupOptions.IsUninstall)
                    {
                        log.LogError("failed to get manifest, is uninstall mode, skip");
                        startupOptions.IsOfflineMode = isOfflineModeForUninstall = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    log.LogError(e.ToString());

                    if (startupOptions.IsUninstall)
                    {
                        log.LogError("failed to get manifest, is uninstall mode, skip");
                        startupOptions.IsOfflineMode = isOfflineModeForUninstall = true;
                        break;
                    }
                }
            }
            while (await ShowYellowServerUnavailableAsync() == false);

            try
            {
                // Separate timeout source for the scan; its errors are only logged, so loading
                // continues even if the scan fails.
                CancellationTokenSource scanCts = new CancellationTokenSource();
                scanCts.CancelAfter(TimeSpan.FromSeconds(Config.LoadServerManifestTimeout));

                await installerHub.ScanAsync(isOfflineModeForUninstall, startupOptions.Culture, scanCts.Token);
            }
            catch (FetchManifestException fme)
            {
                log.LogError(fme.ToString());
            }
            catch (Exception e)
            {
                log.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Any call that returns ends the retry loop, even one returning false, so only exceptions
        /// bring up the popup. InitDetectManager runs whether the download succeeded, failed or the
        /// user chose exit.
        /// </summary>
        private async Task GetLatestDetectManager()
        {
            bool isSuccess = false;

            do
            {
                try
                {
                    // Each try gets its own source and deadline, so a retry after a timeout can
                    // still succeed.
                    getLatestDetectManagerCTS = new CancellationTokenSource();
                    getLatestDetectManagerCTS.CancelAfter(TimeSpan.FromSeconds(Config.LoadServerDetectManagerTimeout));
                    isSuccess = await installerHub.GetLatestDetectManagerAsync(getLatestDetectManagerCTS.Token, startupOptions.IsDMQa, startupOptions.IsDMStaging);
                    break;
                }
                catch (HttpRequestException hre)
                {
                    log.LogError(hre.ToString());
                }
                catch (FetchManifestException fme)
                {
                    log.LogError(fme.ToString());
                }
                catch (Exception e)
                {
                    log.LogError(e.ToString());
                }
            }
            while (await ShowYellowServerUnavailableAsync2() == false);
           

            if (isSuccess)
            {
                log.LogInformation("Download latest detect manager succeed");
            }
            else
            {
                log.LogWarning("Download latest detect manager failed or no need to update");
               
            }

            await installerHub.InitDetectManager();

        }
        /// <summary>
        /// Can run for several device connection events at once. The first check avoids fetching
        /// once a device has been claimed. The second check, after the awaited fetch, lets only one
        /// handler claim a device and complete the wait. The device is stored and the wait
        /// completed even without cached files; those only decide isDeviceDetected.
        /// </summary>
        private async void InstallerHub_IxtelinDeviceConnected(object sender, IxtelinDeviceEventArgs args)
        {
            log.LogInformation("isDeviceDetected:" + isDeviceDetected);

            lock (locker)
            {
                //当第一次设备检测到时不再重复检测
                if (isDeviceDetected == true || deviceDetectedEventTask.Task.Status == TaskStatus.RanToCompletion)
                {
                    return;
                }
            }

            // Uses getDetectManagerCTS, so the fetch is abandoned once the device wait ends or
            // that token's deadline from construction passes.
            IxtelinDeviceInfo info = await installerHub.GetDeviceInfoAsync(getDetectManagerCTS.Token, args.VID, args.PID, args.EID, args.LayoutId, startupOptions.IsDeviceStaging);
            // A failed fetch leaves the wait open for later events.
            if (info == null)
            {
                log.LogInformation("Failed to get {0}: device info", args.PID);
                return;
            }

            deviceInfoList.Enqueue(info);

            lock (locker)
            {
                if (deviceInfoList.Count == 0 || isDeviceDetected == true || deviceDetectedEventTask.Task.Status == TaskStatus.RanToCompletion)
                {
                    return;
                }

                // deviceInfo is assigned here from the queue, which may hold an entry from another
                // handler.
                deviceInfoList.TryDequeue(out deviceInfo);

                if (deviceInfo != null)
                {
                    // Example: an info with an empty image path but an existing category cache
                    // file still counts as detected.
                    if ((!string.IsNullOrEmpty(deviceInfo.DeviceImageCachePath) && File.Exists(deviceInfo.DeviceImageCachePath))
                        || (!string.IsNullOrEmpty(deviceInfo.DeviceCategoryCachePath) && File.Exists(deviceInfo.DeviceCategoryCachePath)))
                    {
                        isDeviceDetected = true;
                        log.LogInformation("isDeviceDetected:" + isDeviceDetected);

                        log.LogInformation("Device arrived:{0}", deviceInfo.Pid);
                    }
                }
                

                // TrySetResult is used because the wait may already have been cancelled through
                // deviceArrivedEventCTS.
                deviceDetectedEventTask.TrySetResult(0);         
                // Removing the handler under the lock stops further events from starting fetches
                // after the wait is done.
                installerHub.IxtelinDeviceConnected -= InstallerHub_IxtelinDeviceConnected;

            }
        }

        /// <summary>
        /// This ends when a device completes the wait or after Config.LoadDeviceInfoTimeout seconds.
        /// For example, 30 means 30 000 ms. On timeout, deviceInfo can still be null.
        /// </summary>
        private async Task WaitForDeviceArrived()
        {
            log.LogInformation("start waiting for device arrived");

            try
            {
                //这里监控deviceArrivedEventCTS是因为InstallerHub_IxtelinDeviceConnected事件可能一直没有下发，需要取消这个Task的执行
                deviceArrivedEventCTS.Token.Register(() =>
                {
                    deviceDetectedEventTask.TrySetCanceled();
                });
                Task timeOutTask = Task.Delay(Config.LoadDeviceInfoTimeout * 1000);
                // WhenAny does not throw if the event task was cancelled, so the logs and the
                // cancel below still run.
                await Task.WhenAny(timeOutTask, deviceDetectedEventTask.Task);

                log.LogInformation("deviceDetectedEventTask.IsCompleted:{0}", deviceDetectedEventTask.Task.IsCompleted);
                log.LogInformation("timeOutTask.IsCompleted:{0}", timeOutTask.IsCompleted);
                log.LogInformation("deviceInfo == null:{0}", deviceInfo == null);

                //设备加载完成或超时 停止detect Manager进程
                getDetectManagerCTS.Cancel();

            }
            finally
            {
                log.LogInformation("stopped waiting for device arrived");
                
            }
        }
        #endregion Events

        #region LifesCycle
        /// <summary>
        /// Device display takes precedence: with ShowDevice set, the device page is chosen even in
        /// uninstall mode, and deviceInfo may be null. Otherwise uninstall goes to the main page
        /// and a normal install to the license page.
        /// </summary>
        private void Forward()
        {
            if (startupOptions.ShowDevice)
            {
                log.LogInformation("Forward to device page:{0}", this.deviceInfo);
                navigationService.Navigate(typeof(SplashDevicePage), this.deviceInfo);
                return;
            }

            if (startupOptions.IsUninstall)
            {
                navigationService.Navigate(typeof(MainPage));
                return;
            }

            navigationService.Navigate(typeof(SplashLicensePage));

        }

        /// <summary>
        /// Returns true when the popup returns true, after sending AppExitFromServerErrorMessage
        /// and awaiting its reply; the manifest loop treats false as a retry.
        /// </summary>
        public async Task<bool> ShowYellowServerUnavailableAsync()
        {
            if (await errorPopupService.ShowYellowServerUnavailableAsync( startupOptions.ShowDevice ))
            {
                await StrongReferenceMessenger.Default.Send(new AppExitFromServerErrorMessage());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same behaviour as ShowYellowServerUnavailableAsync; used by the detect manager retry
        /// loop.
        /// </summary>
        public async Task<bool> ShowYellowServerUnavailableAsync2()
        {
            if (await errorPopupService.ShowYellowServerUnavailableAsync( startupOptions.ShowDevice ))
            {
                await StrongReferenceMessenger.Default.Send(new AppExitFromServerErrorMessage());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replies with the popup's task without awaiting it, so the requester receives the user's
        /// answer once the red exit warning closes.
        /// </summary>
        public void MessageHandler(object receiver, AppExitRequestMessage message)
        {
            message.Reply(errorPopupService.ShowRedExitWarningAsync());
        }

        #endregion

        /// <summary>
        /// Sends the launcher startup event; skipped in uninstall mode or when there are no startup
        /// options.
        /// </summary>
        private async Task SendBigData()
        {
            if (startupOptions != null && !startupOptions.IsUninstall)
            {
                await BigDataHelper.SendBigData(log, kinesisBigDataClient, startupOptions, IxtelinEventCategory.Launcher, IxtelinEventAction.Startup, IxtelinEventPromoteMethod.Normal, startupOptions.AppInternalName, IxtelinSocialPlatform.Normal);
            }
        }
    }
}
