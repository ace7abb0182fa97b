/*
 * Keeps a page-wide list of installed apps in step with the installer hub and offers bulk cancel,
 * repair, update, uninstall and cancel-uninstall commands over that list. On activation it
 * subscribes to the hub's events and builds the list from installed apps. Where an app is also
 * being installed, the installing entry is used instead. The list is then sorted newest install
 * first and every item is activated. Deactivation removes the subscriptions and deactivates the
 * items. Handlers run list reads and changes on the UI dispatcher, then raise property and
 * command-enablement notifications. Each bulk command is enabled when at least one item's own
 * command could run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Error;
using Ixtelin.Installer.UI.Language;
using Ixtelin.Installer.UI.Language.Service;
using Ixtelin.Installer.UI.Message;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.View;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using InstalledAppAddedArgs = Ixtelin.Installer.Core.Events.InstalledAppAddedArgs;
using InstalledAppRemovedArgs = Ixtelin.Installer.Core.Events.InstalledAppRemovedArgs;
using InstalledAppUpdatedArgs = Ixtelin.Installer.Core.Events.InstalledAppUpdatedArgs;
using InstallingAppAddedArgs = Ixtelin.Installer.Core.Events.InstallingAppAddedArgs;
using InstallingAppRemovedArgs = Ixtelin.Installer.Core.Events.InstallingAppRemovedArgs;

namespace Ixtelin.Installer.UI.ViewModel;

public sealed class InstalledPageViewModel:ObservableRecipient
{
    /// <summary>
    /// Taken from Application.Current at construction, so the view model can only be built while a
    /// WPF application exists. All list reads and changes from background work are routed through
    /// it.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher uiDispatcher;
    private readonly IPopupService popupService;
    private readonly IInstallerHub installerHub;
    private readonly IMainNavigationService navigationService;
    private readonly ILogger log;
    private readonly KinesisBigDataClient kinesisBigDataClient;
    private readonly StartupOption startupOptions;
    private UpdateRepairRecordService updateRepairRecordService;
    /// <summary>
    /// Entries pair a local app with its server app and are unique by local InternalName, which
    /// AddInstalledApp checks. After a refresh they are ordered by LastInstalledTimeStamp, newest
    /// first.
    /// </summary>
    public ObservableCollection<InstalledAppItemViewModel> IxtelinInstalledAppList { get; }
    public bool HasAnyInstalledApps => IxtelinInstalledAppList is{Count:>0};

    /// <summary>
    /// True only for an item that has both a local and a server app and whose local version is
    /// lower than the server's. An item missing either side never counts.
    /// </summary>
    public bool HasAnyUpdates => IxtelinInstalledAppList?.Any(p => p.LocalApp != null && p.ServerApp != null && p.LocalApp.Version < p.ServerApp.GetVersion()) == true;

    public bool HasAnyAppWaitingForUninstallingApp
    {
        get
        {
            // Logs on every read, and each binding refresh that re-reads all properties counts as
            // a read.
            var result = IxtelinInstalledAppList!=null && IxtelinInstalledAppList.Any(p => p.LocalApp!=null && p.LocalApp.InstallStatus== InstallStatus.WaitingForUninstalling);
            log.LogDebug("any wait for uninstall:"+result);
            return result;
        }
    }

    /// <summary>
    /// Waiting, paused and downloading apps count here, as in CancelAll.
    /// </summary>
    public bool HasAnyCancelAvailableApps => IxtelinInstalledAppList!=null && IxtelinInstalledAppList.Any(p => 
        p.LocalApp != null && (IsWaitingStatus(p.LocalApp) || IsPauseStatus(p.LocalApp) || IsDownloadingStatus(p.LocalApp)));

    public RelayCommand CancelAllCommand { get; }
    public AsyncRelayCommand RepairAllCommand { get; }
    public RelayCommand UpdateAllCommand { get; }
    public AsyncRelayCommand UninstallAllCommand { get; }
    public AsyncRelayCommand CancelUninstallAllCommand { get; }
    public RelayCommand NavigateToInstallCommand { get; }

    public InstalledPageViewModel(ILogger log,IInstallerHub installerHub,IMainNavigationService navigationService,IPopupService errorPopupService,KinesisBigDataClient kinesisBigDataClient,StartupOption startupOptions,UpdateRepairRecordService updateRepairRecordService)
    {
        // The popup service passed in as errorPopupService is also the one that shows the
        // uninstall feedback dialog in UninstallAll.
        this.uiDispatcher = Application.Current.Dispatcher;
        this.log = log;
        this.installerHub = installerHub;
        this.navigationService = navigationService;
        this.popupService = errorPopupService;
        this.kinesisBigDataClient = kinesisBigDataClient;
        this.startupOptions = startupOptions;
        this.updateRepairRecordService = updateRepairRecordService;
        IxtelinInstalledAppList = new ObservableCollection<InstalledAppItemViewModel>();

        // Each bulk command pairs with its CanX predicate. Predicates are re-evaluated only when
        // NotifyCanExecuteChanged is raised, which OnPropertyChanged,
        // RefreshBindingPropertiesStatus and RefreshIxtelinInstalledAppList do.
        CancelAllCommand = new RelayCommand(CancelAll, CanCancelAll);
        RepairAllCommand = new AsyncRelayCommand(RepairAll, CanRepairAll);
        UpdateAllCommand = new RelayCommand(UpdateAll,CanUpdateAll);
        UninstallAllCommand = new AsyncRelayCommand(UninstallAll, CanUninstallAll);
        CancelUninstallAllCommand = new AsyncRelayCommand(CancelUninstallAll, CanCancelUninstallAll);

        NavigateToInstallCommand = new RelayCommand(NavigateToInstallPage);

    }

    protected override async void OnActivated()
    {
        base.OnActivated();

        log.LogDebug("Activate InstalledPageViewModel");

        WeakReferenceMessenger.Default.Send(new AppUninstallPageActivatedMessage());
        
        // Handlers are attached before the list is loaded, so hub changes that happen during the
        // load also reach this page.
        installerHub.AppInstallProgressChanged += InstallerHub_AppInstallProgressChanged;
        installerHub.AppInstallStatusChanged += InstallerHub_AppInstallStatusChanged;

        installerHub.InstallingAppAdded+= InstallerHub_InstallingAppAdded;
        installerHub.InstallingAppRemoved+= InstallerHub_InstallingAppRemoved;

        installerHub.InstalledAppRemoved += InstallerHub_InstalledAppRemoved;
        installerHub.InstalledAppAdded += InstallerHub_InstalledAppAdded;
        installerHub.AppInstalled += InstallerHub_AppInstalled;

        installerHub.InstalledAppUpdated += InstallerHub_InstalledAppUpdated;

        // Removed again in OnDeactivated, so repeated activations do not stack handlers.
        ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;

        // Items added during the load are already active. This loop also covers any item that was
        // in the list before.
        await RefreshIxtelinInstalledAppList();

        foreach (var ixtelinInstalledAppItem in this.IxtelinInstalledAppList)
        {
            ixtelinInstalledAppItem.IsActive = true;
        }

        log.LogDebug("Refresh IxtelinInstalledAppList finished");
    }

    protected override  void OnDeactivated()
    {
        base.OnDeactivated();

        log.LogDebug("Leave InstalledPageViewModel");

        installerHub.AppInstallProgressChanged -= InstallerHub_AppInstallProgressChanged;
        installerHub.AppInstallStatusChanged -= InstallerHub_AppInstallStatusChanged;

        installerHub.InstallingAppAdded -= InstallerHub_InstallingAppAdded;
        installerHub.InstallingAppRemoved -= InstallerHub_InstallingAppRemoved;
        installerHub.InstalledAppRemoved -= InstallerHub_InstalledAppRemoved;
        installerHub.InstalledAppAdded -= InstallerHub_InstalledAppAdded;
        installerHub.AppInstalled -= InstallerHub_AppInstalled;
        installerHub.InstalledAppUpdated -= InstallerHub_InstalledAppUpdated;
        ToastNotificationManagerCompat.OnActivated -= ToastNotificationManagerCompat_OnActivated;

        foreach (var ixtelinInstalledAppItem in this.IxtelinInstalledAppList)
        {
            ixtelinInstalledAppItem.IsActive = false;
        }

        base.IsActive = false;
    }

    private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat toastArgs)
    {
        ToastArguments.Parse(toastArgs.Argument);
        Application.Current.Dispatcher.Invoke(() =>
        {
        });

    }

    /// <summary>
    /// The event is passed to every item, not just the one whose app changed.
    /// </summary>
    private void InstallerHub_AppInstallStatusChanged(object? sender, Core.Events.AppInstallStatusChangedArgs e)
    {
        if (e.App == null)
        {
            return;
        }

        // The list is walked on the UI thread, where it changes.
        uiDispatcher.BeginInvoke(() =>
        {
            foreach (var ixtelinInstalledAppItem in IxtelinInstalledAppList)
            {
                ixtelinInstalledAppItem.UpdateInstallStatus(e);
            }
        });

        // Not awaited. Its dispatcher work is queued after the BeginInvoke above at the same
        // normal priority, so enablement checks run after the items take the new status.
        RefreshBindingPropertiesStatus();
    }
    private void InstallerHub_AppInstallProgressChanged(object? sender, Core.Events.AppInstallProgressChangedArgs e)
    {
        var app = e.App;
    }

    private void InstallerHub_InstallingAppAdded(object? sender, InstallingAppAddedArgs e)
    {
    }
    private void InstallerHub_InstallingAppRemoved(object? sender,InstallingAppRemovedArgs e)
    {
        RefreshBindingPropertiesStatus();
    }

    private void InstallerHub_InstalledAppAdded(object? sender,InstalledAppAddedArgs e)
    {
        // Runs on the thread pool; AddInstalledApp does its list work on the dispatcher. Passing
        // true puts the new app at the top, in keeping with the newest-first order.
        _ = Task.Run(() => AddInstalledApp(e.App, true));
    }
    private void InstallerHub_InstalledAppRemoved(object? sender, InstalledAppRemovedArgs e)
    {
        _ = Task.Run(() => RemoveInstalledApp(e.App));
    }

    private void InstallerHub_AppInstalled(object? sender, Core.Events.AppInstalledArgs e)
    {
        RefreshBindingPropertiesStatus();
    }

    private void InstallerHub_InstalledAppUpdated(object? sender, InstalledAppUpdatedArgs e)
    {
        RefreshBindingPropertiesStatus();
    }

    /// <summary>
    /// LoadDataAsync appends items in hub order, and the list is then rebuilt in
    /// LastInstalledTimeStamp order, newest first. For example, stamps 5, 9, 7 become 9, 7, 5.
    /// Items without a local app are dropped in the rebuild.
    /// </summary>
    private async Task RefreshIxtelinInstalledAppList()
    {
        await LoadDataAsync();

        var sortApp = IxtelinInstalledAppList.Where(p => p.LocalApp != null).ToList()
            .OrderByDescending(p => p.LocalApp!.LastInstalledTimeStamp).ToList();

        IxtelinInstalledAppList.Clear();
        foreach (var ixtelinInstalledAppItem in sortApp)
        {
            IxtelinInstalledAppList.Add(ixtelinInstalledAppItem);
        }
        RefreshBindingPropertiesStatus();
        CancelAllCommand.NotifyCanExecuteChanged();
        RepairAllCommand.NotifyCanExecuteChanged();
        UpdateAllCommand.NotifyCanExecuteChanged();
        UninstallAllCommand.NotifyCanExecuteChanged();
        CancelUninstallAllCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every property notification is posted to the UI dispatcher, so PropertyChanged is raised on
    /// the UI thread after the setter has returned. Each notification also re-checks all five
    /// command predicates.
    /// </summary>
    protected override  void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        uiDispatcher.BeginInvoke(() =>
        {
            base.OnPropertyChanged(e);
            CancelAllCommand.NotifyCanExecuteChanged();
            RepairAllCommand.NotifyCanExecuteChanged();
            UpdateAllCommand.NotifyCanExecuteChanged();
            UninstallAllCommand.NotifyCanExecuteChanged();
            CancelUninstallAllCommand.NotifyCanExecuteChanged();
        });
    }

    private async Task RefreshBindingPropertiesStatus()
    {
        // A null property name tells bindings that every property changed, so the HasAny flags are
        // read again. Both calls go through the override above and are therefore queued on the
        // dispatcher.
        base.OnPropertyChanged((string?)null);
        base.OnPropertyChanged(nameof(IxtelinInstalledAppList));
        await uiDispatcher.InvokeAsync(() =>
        {
            CancelAllCommand.NotifyCanExecuteChanged();
            RepairAllCommand.NotifyCanExecuteChanged();
            UpdateAllCommand.NotifyCanExecuteChanged();
            UninstallAllCommand.NotifyCanExecuteChanged();
            CancelUninstallAllCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// The app is shown only if the server list has an app with the same InternalName. Otherwise it
    /// is silently skipped.
    /// </summary>
    private async Task AddInstalledApp(IxtelinLocalApp? localApp, bool isNewInstalled = false)
    {
        if(localApp == null)
            return;

        // The list is read on the UI thread, where it changes. The check is repeated there before
        // the insert, because two concurrent adds of the same app can both pass it here.
        if (await uiDispatcher.InvokeAsync(() => IxtelinInstalledAppList.Any(p => p.LocalApp != null && p.LocalApp.InternalName == localApp.InternalName)))
            return;

        // The server list is requested with a fixed "en-US" locale and no cancellation, and
        // offline mode is taken from the startup options.
        var serverApps = await installerHub.GetServerAppsAsync(this.startupOptions, this.startupOptions.IsOfflineMode,
            "en-US", default);
        if (serverApps == null || !serverApps.Any(p => p.AppInternalName == localApp.InternalName))
            return;

        var installedAppViewModel = new InstalledAppItemViewModel(log, installerHub, popupService, kinesisBigDataClient,startupOptions,this.updateRepairRecordService);
        // Non-null here, since the Any check above matched the same name in this same list.
        installedAppViewModel.ServerApp = serverApps.FirstOrDefault(p => p.AppInternalName == localApp.InternalName);

        if (installedAppViewModel.ServerApp != null)
        {
            // Links the server app back to its local app, so the item can reach the local state
            // through either side.
            installedAppViewModel.ServerApp.LocalApp = localApp;
            
        }
        installedAppViewModel.LocalApp = localApp;
        await uiDispatcher.InvokeAsync(() =>
        {
            if (IxtelinInstalledAppList.Any(p => p.LocalApp != null && p.LocalApp.InternalName == localApp.InternalName))
                return;

            // Only hub-reported new installs go to the top. Loaded apps are appended and ordered
            // later by RefreshIxtelinInstalledAppList.
            if (isNewInstalled)
            {
                IxtelinInstalledAppList.Insert(0, installedAppViewModel);
            }
            else
            {
                IxtelinInstalledAppList.Add(installedAppViewModel);
            }

            installedAppViewModel.IsActive = true;
        });
        await RefreshBindingPropertiesStatus();
    }

    private async Task RemoveInstalledApp(IxtelinLocalApp? localApp)
    {
        if(localApp == null)
            return;

        // The lookup and removal run in one dispatcher call, so no add can run between them. The
        // item is deactivated before it leaves the list.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var targetApp = this.IxtelinInstalledAppList.FirstOrDefault(p =>
                p.LocalApp!=null && p.LocalApp.InternalName == localApp.InternalName);
            if (targetApp != null)
            {
                targetApp.IsActive = false;

                IxtelinInstalledAppList.Remove(targetApp);

                RefreshBindingPropertiesStatus();
            }
        });
    }
    /// <summary>
    /// Builds the list by a sequential await for each installed app. When an installing app has the
    /// same name, ignoring case, it replaces the installed entry so in-progress state shows. For
    /// example, installed "Foo" with installing "foo" adds the installing object. Installing apps
    /// with no installed counterpart are not added here.
    /// </summary>
    private async Task LoadDataAsync()
    {
        log.LogDebug("LoadInstalledData start");
        var localApps = installerHub.GetInstalledApps();
        var installingApps = installerHub.GetInstallingApps();
        
        foreach (var installedApp in localApps)
        {
            if (installingApps.Any(p => p.InternalName.ToLower() == installedApp.InternalName.ToLower()))
            {
                var installingApp = installingApps.FirstOrDefault(p =>
                    p.InternalName.ToLower() == installedApp.InternalName.ToLower());
                if (installingApp != null)
                {
                    await RemoveInstalledApp(installedApp);
                    await AddInstalledApp(installingApp);
                }
                continue;
            }

           
            await AddInstalledApp(installedApp);
        }
        log.LogDebug("LoadInstalledData finished");
    }

    private void CancelAll()
    {
        log.LogDebug("CancelAll from UI");
        // Cancels apps that are waiting, paused, downloading the installer or repairing. Finished
        // and failed apps are left alone.
        foreach (var p in IxtelinInstalledAppList)
        {
            if (p.LocalApp != null)
            {
                if (IsWaitingStatus(p.LocalApp) || IsPauseStatus(p.LocalApp) || IsDownloadingStatus(p.LocalApp))
                {
                    installerHub.Cancel(p.LocalApp.InternalName);
                }
            }
        }
    }

    /// <summary>
    /// Repairs run one after another, each awaited. A failure is logged and the loop moves on to
    /// the next app.
    /// </summary>
    private async Task RepairAll()
    {
        log.LogDebug("RepairAll from UI");
        foreach (var ixtelinInstalledAppItem in IxtelinInstalledAppList)
        {
            if (ixtelinInstalledAppItem.LocalApp != null)
            {
                try
                {
                    await installerHub.RepairAsync(ixtelinInstalledAppItem.LocalApp.InternalName, false);
                }
                catch (Exception e)
                {
                    log.LogError(e.ToString());
                }
            }
        }
    }

    private void UpdateAll()
    {
        log.LogDebug("UpdateAll from UI");

        // Updates are started without awaiting, so they run at the same time. A faulted update is
        // only logged, through the continuation.
        foreach (var p in IxtelinInstalledAppList.Where(p=>p.LocalApp!=null && p.LocalApp.Version<p.ServerApp.GetVersion()))
        {
            installerHub.UpdateAsync(p.LocalApp!.InternalName).ContinueWith(t => log.LogError(t.Exception!.ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    private async Task UninstallAll()
    {
        log.LogDebug("UninstallAll from UI");

        // The feedback dialog gets the server app of every item with a local app. Uninstall runs
        // only if the dialog returns true, and then for all of those items whatever their status.
        var appList = IxtelinInstalledAppList.Where(p => p.LocalApp != null).Select(p => p.ServerApp).ToList();

        if (await popupService.ShowUninstallFeedbackAsync(appList))
        {
            foreach (var ixtelinInstalledAppItem in IxtelinInstalledAppList)
            {
                if (ixtelinInstalledAppItem.LocalApp != null)
                {
                    installerHub.Uninstall(ixtelinInstalledAppItem.LocalApp.InternalName,false);
                }
            }
        }
    }

    private async Task CancelUninstallAll()
    {
        log.LogDebug("CancelUninstallAll from UI");
        // The same hub Cancel call used by CancelAll also cancels a queued uninstall. The method
        // is async only to fit AsyncRelayCommand.
        foreach (var p in IxtelinInstalledAppList.Where(p => p.LocalApp != null && p.LocalApp.InstallStatus == InstallStatus.WaitingForUninstalling))
        {
            installerHub.Cancel(p.LocalApp!.InternalName);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// WaitingForUninstalling is one of these, so CancelAll also cancels queued uninstalls.
    /// </summary>
    private bool IsWaitingStatus(IxtelinLocalApp ixtelinLocalApp)
    {
        return ixtelinLocalApp.InstallStatus == InstallStatus.WaitingForUninstalling ||
               ixtelinLocalApp.InstallStatus == InstallStatus.WaitingForUpdating ||
               ixtelinLocalApp.InstallStatus == InstallStatus.WaitingForInstalling ||
               ixtelinLocalApp.InstallStatus == InstallStatus.WaitingForInstalled ||
               ixtelinLocalApp.InstallStatus == InstallStatus.WaitingForRepairing;
    }

    private bool IsDownloadingStatus(IxtelinLocalApp ixtelinLocalApp)
    {
        // Repairing is grouped with installer download, so CancelAll also stops a repair in
        // progress.
        return ixtelinLocalApp.InstallStatus == InstallStatus.DownloadingInstaller ||
               ixtelinLocalApp.InstallStatus == InstallStatus.Repairing;
    }

    private bool IsPauseStatus(IxtelinLocalApp ixtelinLocalApp)
    {
        return ixtelinLocalApp.InstallStatus == InstallStatus.PauseInstalling || ixtelinLocalApp.InstallStatus == InstallStatus.PauseDownloadingInstaller||
               ixtelinLocalApp.InstallStatus == InstallStatus.PauseUpdating || ixtelinLocalApp.InstallStatus == InstallStatus.PauseRepairing;
    }

    private bool IsFailedStatus(IxtelinLocalApp ixtelinLocalApp)
    {
        return ixtelinLocalApp.InstallStatus == InstallStatus.InstallError ||
               ixtelinLocalApp.InstallStatus == InstallStatus.RepairError;
    }

    /// <summary>
    /// This and the next three predicates share one rule: true if at least one item with a local
    /// app would accept its own command for its InternalName. An empty list gives false.
    /// </summary>
    private bool CanCancelAll()
    {
        if (IxtelinInstalledAppList.Count > 0)
        {
            return IxtelinInstalledAppList.Any(p=>p.LocalApp!=null && p.CancelCommand.CanExecute(p.LocalApp.InternalName));
        }

        return false;
    }
    private bool CanRepairAll()
    {
        if (IxtelinInstalledAppList.Count > 0)
        {
            return IxtelinInstalledAppList.Any(p =>p.LocalApp!=null && p.RepairCommand.CanExecute(p.LocalApp.InternalName));
        }

        return false;
    }

    private bool CanUpdateAll()
    {
        if (IxtelinInstalledAppList.Count > 0)
        {
            return IxtelinInstalledAppList.Any(p => p.LocalApp != null && p.UpdateCommand.CanExecute(p.LocalApp.InternalName));
        }

        return false;
    }

    private bool CanUninstallAll()
    {
        if (IxtelinInstalledAppList.Count > 0)
        {
            return IxtelinInstalledAppList.Any(p => p.LocalApp != null && p.UninstallCommand.CanExecute(p.LocalApp.InternalName));
        }
        return false;
    }

    /// <summary>
    /// Enabled while any app waits to be uninstalled; the command cancels each of them.
    /// </summary>
    private bool CanCancelUninstallAll()
    {
        // Unlike the other predicates, this one checks the local status directly rather than an
        // item command.
        if (IxtelinInstalledAppList.Count > 0)
        {
            return IxtelinInstalledAppList.Any(p => p.LocalApp != null && p.LocalApp.InstallStatus == InstallStatus.WaitingForUninstalling);
        }
        return false;
    }

    private void NavigateToInstallPage()
    {
        this.navigationService.Navigate(typeof(InstallPage), null, true);
    }
}
