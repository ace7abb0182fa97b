/*
 * Backs an installing-apps drop-down with two observable lists of item view models, one for apps
 * being installed and one for apps that finished, plus an optional promotion card. OnActivated
 * fills the installing list from the hub and subscribes to six hub events, and OnDeactivated
 * removes the same six handlers. Each handler queues its work on the UI dispatcher captured at
 * construction, moves items between the two lists, then raises a change for every property so the
 * computed flags refresh. Opening the drop-down starts a promo lookup in the background, and
 * InstallPromotionCommand installs whichever app that lookup picked.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;
using Ixtelin.Installer.Core.Common;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Language.Service;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.View;

namespace Ixtelin.Installer.UI.ViewModel;

/// <summary>
/// The view model of install apps drop-down.
/// </summary>
public class InstallingAppListDropdownViewModel : ObservableRecipient
{
    private readonly ILogger _logger;
    private readonly IInstallerHub _installerHub;
    private readonly ITransientNotificationService _transientNotificationService;
    /// <summary>
    /// Taken from Application.Current when the object is built, so the constructor needs a running
    /// WPF application. Every hub handler goes through it, so both collections only change on the
    /// UI thread.
    /// </summary>
    private readonly Dispatcher _uiDispatcher;

    /// <summary>
    /// Passed to every item view model. Set from the startup culture, or "en-US" when the culture
    /// has no known key.
    /// </summary>
    private readonly string _languageTag;

    /// <summary>
    /// Fixed to Dark in the constructor and passed unchanged to every item view model.
    /// </summary>
    private readonly Themes _theme;


    private readonly StartupOption startupOptions;

    private readonly KinesisBigDataClient kinesisBigDataClient;

    private bool _isShowDropdown;

    private bool isShowBgAsMp4;

    private bool isShowBgAsImage;

    private bool isShowPromoCard;

    private string promoCardLogoPath;

    private string promoCardBackgroundPath;

    /// <summary>
    /// The app chosen by the latest promo lookup. It is cleared at the start of each lookup and
    /// read by the install command and by the status-change handler.
    /// </summary>
    private IxtelinServerAppPromotionMaterial promoteAppMaterial;

    /// <summary>
    /// Gets the application install module instances.
    /// </summary>
    public ObservableCollection<InstallingAppListDropdownItemViewModel> InstallingApps { get; private set; } = [];

    /// <summary>
    /// Gets the application install module instances.
    /// </summary>
    public ObservableCollection<InstallingAppListDropdownItemViewModel> InstalledApps { get; private set; } = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="InstallingAppListDropdownViewModel"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="installerHub">Provide the data for the installer.</param>
    public InstallingAppListDropdownViewModel(ILogger logger,
                                              IInstallerHub installerHub,
                                              ITransientNotificationService transientNotificationService,
                                              KinesisBigDataClient kinesisBigDataClient,
                                              StartupOption startupOptions)
    {
        _logger = logger;
        _installerHub = installerHub;
        _transientNotificationService = transientNotificationService;
        _uiDispatcher = Application.Current.Dispatcher;
        _theme = Themes.Dark;
        this.kinesisBigDataClient = kinesisBigDataClient;
        this.startupOptions = startupOptions;
        // Bound so the promo card's button runs InstallPromotionApp asynchronously.
        InstallPromotionCommand = new AsyncRelayCommand(InstallPromotionApp);

        if (!LanguageTags.TryGetLanguageTagKey(startupOptions.Culture, out _languageTag))
        {
            _languageTag = "en-US";
        }
    }

    /// <summary>
    /// Gets a bool value indicating whether to show the drop-down button or not.
    /// </summary>
    public bool IsShowDropdownIcon => InstallingApps.Count + InstalledApps.Count > 0;

    /// <summary>
    /// Gets a bool value indicating whether any app is currently installing.
    /// </summary>
    public bool IsInstalling => InstallingApps.Any(x => x.IsError == false);

    /// <summary>
    /// Gets the number of installing apps.
    /// </summary>
    public int InstallingCount => InstallingApps.Count;

    /// <summary>
    /// Gets a bool value indicating whether is any error occurred during the installing.
    /// </summary>
    public bool HasError => InstallingApps.Any(x => x.IsError);

    /// <summary>
    /// Gets or sets a bool value indicating whether the installing apps drop-down should be shown.
    /// </summary>
    public bool IsShowDropdown
    {
        get => _isShowDropdown;
        set
        {
            // The lookup starts only when the drop-down opens. Closing it leaves IsShowPromoCard
            // as it was.
            if (value)
            {
                // Fire-and-forget: the drop-down opens at once and the card appears only when the
                // lookup finishes, so IsShowPromoCard can turn true after the drop-down is already
                // visible. A failed lookup is logged and hides the card.
                _ = ShowPromoCard().ContinueWith(t =>
                {
                    // OnlyOnFaulted means this runs only when ShowPromoCard threw, so Exception is
                    // set here.
                    _logger.LogError(t.Exception!.ToString());
                    IsShowPromoCard = false;
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            // Stored after the lookup has started. The lookup runs synchronously up to its first
            // await, so promoteAppMaterial is already null by the time this line runs.
            SetProperty(ref _isShowDropdown, value);
        }
    }

    public bool IsShowBgAsMp4
    {
        get => isShowBgAsMp4;
        set => SetProperty(ref isShowBgAsMp4, value);
    }

    public bool IsShowBgAsImage
    {
        get => isShowBgAsImage;
        set => SetProperty(ref isShowBgAsImage, value);
    }

    public bool IsShowPromoCard
    {
        get => isShowPromoCard;
        set => SetProperty(ref isShowPromoCard, value);
    }

    public string PromoCardLogoPath
    {
        get => promoCardLogoPath;
        set => SetProperty(ref promoCardLogoPath, value);
    }

    public string PromoCardBackgroundPath
    {
        // Bindings get an empty string instead of null before any lookup has set a background
        // path.
        get => promoCardBackgroundPath != null ? promoCardBackgroundPath : string.Empty;
        set => SetProperty(ref promoCardBackgroundPath, value);
    }


    public bool IsShowInstalledApps => InstalledApps.Count > 0;

    /// <summary>
    /// The separator is shown only when both lists have items. For example, 1 installing and 0
    /// installed gives false.
    /// </summary>
    public bool IsShowInstalledSeparateLine => InstallingApps.Count > 0 && IsShowInstalledApps;

    public AsyncRelayCommand InstallPromotionCommand { get; }

    protected override void OnActivated()
    {
        // Check for all installing apps.
        foreach (var app in _installerHub.GetInstallingApps())
        {
            // Items in an uninstall stage are left out of the drop-down.
            if (app.InstallStatus.IsUninstallStage() == false)
            {
                var viewModel = CreateItemViewModel(app);
                InstallingApps.Add(viewModel);
                // Activated after being added, so the item starts receiving messages only once it
                // is part of the list.
                viewModel.IsActive = true;
            }
        }

        _installerHub.InstalledAppRemoved += _installerHub_InstalledAppRemoved;
        _installerHub.InstalledAppUpdated += _installerHub_InstalledAppUpdated;
        _installerHub.InstallingAppAdded += _installerHub_InstallingAppAdded;
        _installerHub.InstallingAppRemoved += _installerHub_InstallingAppRemoved;
        _installerHub.AppInstalled += _installerHub_AppInstalled;
        _installerHub.AppInstallStatusChanged += _installerHub_AppInstallStatusChanged;

        // The seeding loop raises no per-property changes, so this refreshes the counts and flags
        // in one go.
        OnAllPropertyChanged();

        base.OnActivated();
    }

    /// <summary>
    /// Picks an app to promote, checks it can be shown, then sets the card paths and makes the card
    /// visible. Each failed check hides the card and returns early.
    /// </summary>
    private async Task ShowPromoCard()
    {
        _logger.LogInformation("Try to get promo card app");
        promoteAppMaterial = null;
        var appInternalName = startupOptions.AppInternalName.ToLower();

        Dictionary<int, IxtelinServerAppPromotionMaterial> randomData = await _installerHub.GetPromoteApps(appInternalName, false, false);
        if (randomData == null || randomData.Count == 0)
        {
            _logger.LogInformation("No available promo apps");
            IsShowPromoCard = false;
            return;
        }

        // With more than one entry, the entry second in enumeration order is promoted, otherwise
        // the only one. For example, three entries yield the second.
        if (randomData.Count > 1)
        {
            promoteAppMaterial = randomData.ElementAt(1).Value;
        }
        else
        {
            promoteAppMaterial = randomData.ElementAt(0).Value;
        }

        var promoAppInternalName = promoteAppMaterial?.AppInternalName;

        // The server app list is fetched with the "en-US" tag only to find the Chroma app. Its
        // name is compared case-insensitively.
        var chromaApp = (await _installerHub.GetServerAppsAsync(startupOptions, startupOptions.IsOfflineMode,
                            "en-US", default))
                        .FirstOrDefault(p => p.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower());

        // The card is hidden when the Chroma app is listed but the disk lacks space for its total
        // size, whichever app is being promoted.
        if (chromaApp != null && EnvironmentVar.IsDiskSpaceEnough(chromaApp.AppTotalSize) == false)
        {
            _logger.LogInformation("promoApp.AppTotalSize:{0}", chromaApp.AppTotalSize);
            IsShowPromoCard = false;
            return;
        }

        if (string.IsNullOrEmpty(promoAppInternalName))
        {
            IsShowPromoCard = false;
            return;
        }

        _logger.LogInformation("Promo card app is: {0}", promoAppInternalName);
        // The returned Task is not awaited, so the card appears without waiting for the impression
        // event to be sent.
        SendBigData(IxtelinEventCategory.InstallerInstallingAppsListPromotion,
            IxtelinEventAction.ImpressionEvent,
            promoAppInternalName);

        // The backing fields are set directly, so both notifications are raised by hand below
        // before the card is made visible.
        promoCardBackgroundPath = promoteAppMaterial.PromotionCardBgLocalPath;
        promoCardLogoPath = promoteAppMaterial.PromotionCardLogoLocalPath;

        OnPropertyChanged(nameof(PromoCardLogoPath));
        OnPropertyChanged(nameof(PromoCardBackgroundPath));

        IsShowPromoCard = true;
    }

    /// <summary>
    /// Removes the same six handlers OnActivated added. Without this, the hub would keep calling
    /// into a deactivated view model.
    /// </summary>
    protected override void OnDeactivated()
    {
        _installerHub.InstalledAppRemoved -= _installerHub_InstalledAppRemoved;
        _installerHub.InstalledAppUpdated -= _installerHub_InstalledAppUpdated;
        _installerHub.InstallingAppAdded -= _installerHub_InstallingAppAdded;
        _installerHub.InstallingAppRemoved -= _installerHub_InstallingAppRemoved;
        _installerHub.AppInstalled -= _installerHub_AppInstalled;
        _installerHub.AppInstallStatusChanged -= _installerHub_AppInstallStatusChanged;

        base.OnDeactivated();
    }

    private void _installerHub_InstalledAppRemoved(object? sender, InstalledAppRemovedArgs e)
    {
        // uninstalling successfully
        _uiDispatcher.BeginInvoke(() =>
        {
            // update installs items
            var app = InstalledApps.FirstOrDefault(x => x.AppInternalName == e.App.InternalName);
            // Items are matched on the exact, case-sensitive internal name. An unknown name does
            // nothing, not even a refresh.
            if (app != null)
            {
                // Deactivated before removal so the removed item stops receiving messages.
                app.IsActive = false;
                InstalledApps.Remove(app);

                // if installs is empty, close drop-down
                if (InstalledApps.Count == 0 && InstallingApps.Count == 0)
                {
                    IsShowDropdown = false;
                }

                // refresh
                OnAllPropertyChanged();
            }
        });
    }

    private void _installerHub_InstalledAppUpdated(object? sender, InstalledAppUpdatedArgs e)
    {
        // update successfully
        _uiDispatcher.BeginInvoke(() =>
        {
            // update installs items
            var existApp = InstalledApps.FirstOrDefault(x => x.AppInternalName == e.App.InternalName);
            if (existApp != null)
            {
                var index = InstalledApps.IndexOf(existApp);
                var newApp = CreateItemViewModel(e.App);
                // The item is replaced at the same index by a new view model built from the
                // updated app, so the list order is kept.
                InstalledApps[index] = newApp;
                // refresh
                OnAllPropertyChanged();
            }
        });
    }

    private void _installerHub_InstallingAppAdded(object? sender, InstallingAppAddedArgs e)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            var targetApp = e.App;

            // Apps being uninstalled or repaired do not appear in the installing list. A repair
            // means an installing entry with the same version as the installed one.
            if (!targetApp.InstallStatus.IsUninstallStage() && !IsRepair(targetApp))
            {
                // update installs items
                var viewModel = CreateItemViewModel(targetApp);
                InstallingApps.Add(viewModel);
                viewModel.IsActive = true;

                var installs = InstalledApps.FirstOrDefault(x => x.AppInternalName == targetApp.InternalName);
                // Removing the finished entry keeps an app from showing in both lists while it is
                // being reinstalled or updated.
                if (installs != null)
                {
                    installs.IsActive = false; // avoid event conflict 
                    InstalledApps.Remove(installs);
                }

                // refresh
                OnAllPropertyChanged();
            }
        });
    }

    private void _installerHub_InstallingAppRemoved(object? sender, InstallingAppRemovedArgs e)
    {
        // Task is cancel
        _uiDispatcher.BeginInvoke(() =>
        {
            // update installs items
            var app = InstallingApps.FirstOrDefault(x => x.AppInternalName == e.App.InternalName);
            if (app != null)
            {
                app.IsActive = false;
                InstallingApps.Remove(app);

                // if installs is empty, close drop-down
                if (InstalledApps.Count == 0 && InstallingApps.Count == 0)
                {
                    IsShowDropdown = false;
                }

                // refresh
                OnAllPropertyChanged();
            }
        });
    }

    private void _installerHub_AppInstalled(object? sender, AppInstalledArgs e)
    {
        // Invoke, unlike the other handlers' BeginInvoke, blocks the raising thread until the item
        // is added and the notification pushed.
        _uiDispatcher.Invoke(() =>
        {
            // install new game
            if (e.IsInstall)
            {
                var app = CreateItemViewModel(e.App);
                InstalledApps.Add(app);

                string msg = LanguageService.GetText("Install_AppIsInstalled", parameters: app.AppPublicName);
                _transientNotificationService.Push(new SuccessIconControl(), msg);

                // A second, "all installed" message follows when nothing is still installing and
                // more than one app has finished. For example, an empty installing list with 2
                // finished apps pushes both messages.
                if (InstallingApps.Count == 0 && InstalledApps.Count > 1)
                {
                    string allInstalledMessage = LanguageService.GetText("Install_AllAppsHaveBeenInstalled");
                    _transientNotificationService.Push(new SuccessIconControl(), allInstalledMessage);
                }
            }
            // update
            else if (e.IsUpdate)
            {
                var targetApp = e.App;
                var app = CreateItemViewModel(targetApp);
                InstalledApps.Add(app);

                var msg = LanguageService.GetText("Install_AppIsUpdated", Language.Service.TextCases.Original, app.AppPublicName);
                // Update messages show the app's own icon, while install messages use the success
                // icon control.
                _transientNotificationService.Push(app.AppIcon, msg);
            }
        });
    }

    private void _installerHub_AppInstallStatusChanged(object? sender, AppInstallStatusChangedArgs e)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            List<IxtelinLocalApp> installingApps = _installerHub.GetInstallingApps();
            List<IxtelinLocalApp> waitingApps = _installerHub.GetWaitingApps();

            // The hub's live installing list is checked rather than this view model's list. A
            // count of zero closes the drop-down.
            if (installingApps.Count == 0)
            {
                IsShowDropdown = false;
            }
            else if (!string.IsNullOrEmpty(promoteAppMaterial?.AppInternalName))
            {
                // promoteAppMaterial InternalName is case-insensitive
                if (installingApps.Select(p => p.InternalName.ToLower()).Contains(promoteAppMaterial.AppInternalName.ToLower()))
                {
                    IsShowPromoCard = false;
                }
            }

            OnAllPropertyChanged();
        });
    }

    private InstallingAppListDropdownItemViewModel CreateItemViewModel(IxtelinLocalApp app)
    {
        var item = new InstallingAppListDropdownItemViewModel(app, _logger, _installerHub, _languageTag, _theme, kinesisBigDataClient, startupOptions);
        // Any item can close the whole drop-down through this event.
        item.RequestCloseParentPopup += (sender, e) => IsShowDropdown = false;
        return item;
    }

    private void OnAllPropertyChanged()
    {
        // A null property name tells INotifyPropertyChanged listeners that all properties changed.
        // This covers the computed properties, which have no setters of their own.
        OnPropertyChanged((string)null);
    }


    private async Task InstallPromotionApp()
    {
        // Does nothing until a lookup has picked an app that has an internal name.
        if (promoteAppMaterial == null || string.IsNullOrEmpty(promoteAppMaterial.AppInternalName))
        {
            return;
        }

        var promoteInternalName = promoteAppMaterial.AppInternalName;
        SendBigData(IxtelinEventCategory.InstallerInstallingAppsListPromotion, IxtelinEventAction.Clicks, promoteInternalName);
        SendBigData(IxtelinEventCategory.InstallerApp, IxtelinEventAction.Install, promoteInternalName);

        // The card is hidden before the install is awaited, so it is gone while the install
        // request runs. The two analytics sends above are not awaited.
        IsShowPromoCard = false;
        await _installerHub.InstallAsync(promoteInternalName);
    }


    private bool IsRepair(IxtelinLocalApp app)
    {
        // Both lookups compare names case-insensitively, and the null-conditional calls treat a
        // null list as no match.
        var installedApp = _installerHub.GetInstalledApps()?.FirstOrDefault(p => p.InternalName.ToLower() == app.InternalName.ToLower());
        var installingApp = _installerHub.GetInstallingApps()?.FirstOrDefault(p => p.InternalName.ToLower() == app.InternalName.ToLower());

        // Equal versions mean a repair. For example, installed 1.2 with installing 1.2 gives true,
        // while installing 1.3 gives false, which counts as an update.
        if (installingApp is not null && installedApp is not null && installingApp.Version == installedApp.Version)
        {
            return true;
        }
        return false;
    }

    private async Task SendBigData(IxtelinEventCategory ixtelinEventCategory, IxtelinEventAction ixtelinEventAction,
        string appInternalName)
    {
        // Every event sent from this view model is tagged with the Promotion method, including the
        // install event.
        await BigDataHelper.SendBigData(_logger, kinesisBigDataClient, startupOptions,
            ixtelinEventCategory, ixtelinEventAction, IxtelinEventPromoteMethod.Promotion, appInternalName);
    }
}
