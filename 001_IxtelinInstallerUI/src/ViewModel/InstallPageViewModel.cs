/*
 * Drives the install page's app list. On activation it fetches the server app catalogue from the
 * installer hub, reorders it and mirrors the visible slice into DisplayServerApps. OrderApps puts
 * the startup app first, places chroma right after synapse 4 and moves installed apps to the end.
 * CalculateDisplayServerApps then keeps four apps unless IsShowMore is set. SetDisplayServerApps
 * edits the existing item view models in place and selects the first one, and that selection is
 * forwarded to the InstallPageSelectedAppViewModel. Hub events are subscribed on activation,
 * removed on deactivation, and refresh the local install state of listed apps.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Core.Events;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.Message;
using Ixtelin.Installer.UI.Error;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;
using Ixtelin.Installer.Core;

namespace Ixtelin.Installer.UI.ViewModel
{
    public class InstallPageViewModel : ObservableRecipient, ICanReceiveNavigationParameter
    {
        /// <summary>
        /// Catalogue from the last successful load. A failed load returns before this list is
        /// touched, so the previous catalogue stays in place.
        /// </summary>
        private readonly List<IxtelinServerApp> _serverApps = new List<IxtelinServerApp>();
        private readonly IInstallerHub _installerHub;
        private readonly ILogger _logger;
        /// <summary>
        /// Detail pane view model created and held here. Its IsActive follows this page's
        /// activation and its ServerApp follows SelectedServerApp.
        /// </summary>
        private readonly InstallPageSelectedAppViewModel _selectedAppViewModel;
        /// <summary>
        /// The same collection instance is exposed for the whole lifetime of the view model.
        /// SetDisplayServerApps only edits its contents and never replaces it.
        /// </summary>
        private readonly ObservableCollection<InstallPageAppViewModel> _displayServerApps
            = new ObservableCollection<InstallPageAppViewModel>();
        private IxtelinNewAppListViewParameter _navigationParameter;
        private StartupOption startupOptions;
        private KinesisBigDataClient kinesisBigDataClient;

        public InstallPageViewModel(IInstallerHub installerHub, ILogger logger, IPopupService popupService, StartupOption startupOptions, KinesisBigDataClient kinesisBigDataClient)
        {
            _installerHub = installerHub;
            _logger = logger;
            _selectedAppViewModel = new InstallPageSelectedAppViewModel(installerHub, logger, popupService, kinesisBigDataClient, startupOptions);
            this.startupOptions = startupOptions;
            this.kinesisBigDataClient = kinesisBigDataClient;

            ShowMoreCommand = new RelayCommand(ShowMore);
            NavigateToChromaCommand = new RelayCommand(NavigateToChroma);
        }

        public object NavigationParameter
        {
            get => _navigationParameter;
            set
            {
                // Compares against the incoming object before the cast, so a value that is not an
                // IxtelinNewAppListViewParameter still resets the field to null and recalculates
                // the list.
                if (_navigationParameter != value)
                {
                    _navigationParameter = value as IxtelinNewAppListViewParameter;
                    OnNavigationParameterChanged(_navigationParameter);
                }
            }
        }

        public ObservableCollection<InstallPageAppViewModel> DisplayServerApps => _displayServerApps;

        private InstallPageAppViewModel _selectedServerApp;
        public InstallPageAppViewModel SelectedServerApp
        {
            get => _selectedServerApp;
            set
            {
                // SetProperty returns false for an unchanged value, so selecting the same item
                // again sends no event and leaves the detail pane as it is.
                if (SetProperty(ref _selectedServerApp, value))
                {
                    if (_selectedServerApp?.ServerApp != null)
                    {
                        // The open-app event is sent for any app other than the one the installer
                        // was started for, compared case-insensitively. In uninstall mode it is
                        // sent for that app as well.
                        if (_selectedServerApp.ServerApp.AppInternalName.ToLower() != startupOptions.AppInternalName.ToLower() || startupOptions.IsUninstall)
                        {
                            SendBigData(IxtelinEventCategory.APM, IxtelinEventAction.APM_OpenApp, IxtelinEventPromoteMethod.Direct, _selectedServerApp.ServerApp.AppInternalName);
                        }
                    }
                    // This also runs for a null selection, which clears the detail pane's app.
                    _selectedAppViewModel.ServerApp = value?.ServerApp;
                }
            }
        }

        public InstallPageSelectedAppViewModel SelectedAppViewModel => _selectedAppViewModel;

        private bool _isShowMore;
        public bool IsShowMore
        {
            get => _isShowMore;
            set
            {
                // The list is recomputed on every set, whether or not SetProperty reports a
                // change.
                SetProperty(ref _isShowMore, value);
                CalculateDisplayServerApps();
            }
        }

        /// <summary>
        /// Set by CalculateDisplayServerApps from the full ordered count, so it is true whenever
        /// more than four apps exist, whether or not the list is expanded.
        /// </summary>
        private bool _isDisplayShowMore;
        public bool IsDisplayShowMore
        {
            get => _isDisplayShowMore;
            set
            {
                SetProperty(ref _isDisplayShowMore, value);
            }
        }

        public RelayCommand ShowMoreCommand { get; }

        public RelayCommand NavigateToChromaCommand { get; }

        protected override async void OnActivated()
        {
            base.OnActivated();

            WeakReferenceMessenger.Default.Send(new AppInstallPageActivatedMessage());
            SelectedAppViewModel.IsActive = true;
            // The handlers are attached before the await, so hub events that arrive during the
            // load act on whatever list is displayed at that moment.
            _installerHub.InstalledAppAdded += _installerHub_InstalledAppAdded;
            _installerHub.AppInstallStatusChanged += _installerHub_AppInstallStatusChanged;
            _installerHub.InstalledAppUpdated += _installerHub_InstalledAppUpdated;

            var apps = default(List<IxtelinServerApp>);
            try
            {
                apps = await LoadServerAppsAsync();
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, $"Get server app failed.");
                return;
            }

            // The list is cleared before AddRange so that a repeated activation replaces the
            // catalogue rather than appending to it.
            _serverApps.Clear();
            _serverApps.AddRange(apps);
            CalculateDisplayServerApps();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            SelectedAppViewModel.IsActive = false;
            // These remove exactly the handlers added in OnActivated, so hub events stop updating
            // this page while it is inactive.
            _installerHub.InstalledAppAdded -= _installerHub_InstalledAppAdded;
            _installerHub.AppInstallStatusChanged -= _installerHub_AppInstallStatusChanged;
            _installerHub.InstalledAppUpdated -= _installerHub_InstalledAppUpdated;
        }

        /// <summary>
        /// Only the InstallCompleted status is handled. The lookup is case-insensitive by internal
        /// name and covers only the displayed items, and the list is not reordered afterwards.
        /// </summary>
        private void _installerHub_AppInstallStatusChanged(object sender, AppInstallStatusChangedArgs e)
        {
            if (e.App != null)
            {
                if (e.App.InstallStatus == InstallStatus.InstallCompleted)
                {
                    var serverApp = DisplayServerApps.FirstOrDefault(p => p.ServerApp.AppInternalName.ToLower() == e.App.InternalName.ToLower());
                    if (serverApp != null)
                    {
                        // The displayed item wraps the same IxtelinServerApp instance that the
                        // ordered list took from _serverApps, so the new LocalApp also affects
                        // later ordering.
                        serverApp.ServerApp.LocalApp = e.App;
                        serverApp.NotifyPropertyChanged();
                    }
                }
            }
        }

        private void _installerHub_InstalledAppAdded(object sender, InstalledAppAddedArgs e)
        {
            var _ = e.App;
        }

        /// <summary>
        /// Handles any update, with no status check. Apps hidden beyond the visible slice are not
        /// updated.
        /// </summary>
        private void _installerHub_InstalledAppUpdated(object sender, InstalledAppUpdatedArgs e)
        {
            if (e.App != null)
            {
                var displayServerApp = DisplayServerApps.FirstOrDefault(p => p.ServerApp.AppInternalName.ToLower() == e.App.InternalName.ToLower());
                if (displayServerApp != null)
                {
                    displayServerApp.ServerApp.LocalApp = e.App;
                    displayServerApp.NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Example: A (sequence 3, startup app), B (1, installed), S4 (2), Chroma (0). Sorting
        /// gives Chroma,B,S4,A. Moving A to the front gives A,Chroma,B,S4, placing chroma gives
        /// A,B,S4,Chroma, and moving installed apps last gives A,S4,Chroma,B.
        /// </summary>
        private List<IxtelinServerApp> OrderApps(List<IxtelinServerApp> serverApps)
        {
            var orderedApps = new List<IxtelinServerApp>();

            IxtelinServerApp uninstallApp = null;
            if (!string.IsNullOrEmpty(startupOptions.AppInternalName))
            {
                uninstallApp = serverApps.FirstOrDefault(p => p.AppInternalName.ToLower() == startupOptions.AppInternalName.ToLower());
            }

            orderedApps.AddRange(serverApps.OrderBy(p => p.Metadata.AppDisplaySequence));

            if (uninstallApp != null)
            {
                // orderedApps has at least one item here because uninstallApp was found in the
                // same apps.
                if (uninstallApp != orderedApps[0])
                {
                    orderedApps.Remove(uninstallApp);
                    orderedApps.Insert(0, uninstallApp);
                }
            }

            // Special logic for chroma, move chroma next to synapse 4
            if (startupOptions.AppInternalName?.ToLower() != Config.IxtelinChromaInternalName.ToLower())
            {
                // Skipped when chroma itself is the startup app, so that it keeps its place at the
                // front.
                if (orderedApps.Any(p => p.AppInternalName.ToLower() == Config.IxtelinSynapses4InternalName.ToLower()))
                {
                    if (orderedApps.Any(p => p.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower()))
                    {
                        var chroma = orderedApps.FirstOrDefault(p => p.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower());
                        orderedApps.Remove(chroma);
                        var synapse4Index = orderedApps.FindIndex(p => p.AppInternalName.ToLower() == Config.IxtelinSynapses4InternalName.ToLower());
                        orderedApps.Insert(synapse4Index + 1, chroma);
                    }
                }
            }

            // Put installed apps to the end of the list.
            var installedApps = orderedApps.Where(p => p.LocalApp != null)?.ToList();
            if (installedApps != null && installedApps.Any())
            {
                orderedApps.RemoveAll(p => p.LocalApp != null);
            }

            foreach (var installedApp in installedApps)
            {
                orderedApps.Add(installedApp);
            }

            return orderedApps;
        }

        /// <summary>
        /// Any change of the parameter only triggers a full recomputation.
        /// </summary>
        private void OnNavigationParameterChanged(IxtelinNewAppListViewParameter parameter)
        {
            CalculateDisplayServerApps();
        }

        private void CalculateDisplayServerApps()
        {
            var orderedApps = OrderApps(_serverApps);

            IsDisplayShowMore = orderedApps.Count > 4;

            var displayApps = new List<IxtelinServerApp>();
            // With seven ordered apps and IsShowMore false, the first four are shown and
            // IsDisplayShowMore is true.
            if (IsShowMore)
            {
                displayApps.AddRange(orderedApps);
            }
            else
            {
                displayApps.AddRange(orderedApps.Take(4));
            }

            SetDisplayServerApps(displayApps);
        }
        /// <summary>
        /// Example: displayed A,B,C and ordered B,C,D. At i=0, B is moved up, giving B,A,C. At i=1,
        /// C is moved up, giving B,C,A. At i=2, a new D is inserted, giving B,C,D,A. The trailing
        /// loop then removes A, and the view models for B and C are kept.
        /// </summary>
        private void SetDisplayServerApps(List<IxtelinServerApp> orderedApps)
        {
            var displayApps = _displayServerApps;
            for (var i = 0; i < orderedApps.Count; i++)
            {
                var app = orderedApps[i];
                if (displayApps.Count <= i)
                {
                    displayApps.Add(new InstallPageAppViewModel(_installerHub, _logger, app));
                }
                else if (app != displayApps[i].ServerApp)
                {
                    // Compares by reference, so an item is reused only when the same
                    // IxtelinServerApp instance is present.
                    var existItem = displayApps.FirstOrDefault(x => x.ServerApp == app);
                    if (existItem != null)
                    {
                        displayApps.Remove(existItem);
                        displayApps.Insert(i, existItem);
                    }
                    else
                    {
                        displayApps.Insert(i, new InstallPageAppViewModel(_installerHub, _logger, app));
                    }
                }
            }

            // Iterates from the end so that RemoveAt does not shift indexes that are still to be
            // visited.
            for (var i = displayApps.Count - 1; i >= orderedApps.Count; i--)
            {
                displayApps.RemoveAt(i);
            }

            // Every recomputation, including a show-more toggle, resets the selection to the first
            // displayed item, or null when the list is empty.
            SelectedServerApp = displayApps.FirstOrDefault();
        }

        private async Task<List<IxtelinServerApp>> LoadServerAppsAsync()
        {
            return await _installerHub.GetServerAppsAsync(startupOptions, startupOptions.IsOfflineMode);
        }

        /// <summary>
        /// Only records a telemetry event. The list itself expands only through the IsShowMore
        /// setter.
        /// </summary>
        private void ShowMore()
        {
            SendBigData(IxtelinEventCategory.APM, IxtelinEventAction.APM_MoreProductsViewed, IxtelinEventPromoteMethod.None, startupOptions.AppInternalName);
        }

        private void NavigateToChroma()
        {
            // If chroma is not among the displayed apps, for example because it is beyond the
            // first four, the selection becomes null and the detail pane is cleared.
            SelectedServerApp = DisplayServerApps.FirstOrDefault(p => p.ServerApp.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower());
        }

        private async Task SendBigData(IxtelinEventCategory ixtelinEventCategory, IxtelinEventAction ixtelinEventAction, IxtelinEventPromoteMethod ixtelinEventPromoteMethod, string appInternalName)
        {
            // Adds the logger, client and startup options that every event from this page shares.
            await BigDataHelper.SendBigData(_logger, kinesisBigDataClient, startupOptions, ixtelinEventCategory, ixtelinEventAction, ixtelinEventPromoteMethod, appInternalName);
        }
    }
}
