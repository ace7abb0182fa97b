/*
 * Keeps a tab strip and a navigation frame in step. Choosing a tab moves the frame to the page
 * type and parameter stored on that tab, and entering a page selects the tab that matches it.
 * Pages come from the application's service provider, and the navigation parameter goes to the
 * page's data context or to the page itself, whichever accepts it. Navigate, forward and back
 * requests from the wrapper's events reach the frame only while the page is loaded. Page view
 * models that derive from ObservableRecipient are activated when their page is entered and
 * deactivated when it is left.
 */
#pragma warning disable CA2007

using Ixtelin.Installer.UI.IxtelinControls;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.ViewModel;
using System;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.Logging;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtelin.Installer.UI.View
{
    public partial class MainPage
    {
        /// <summary>
        /// Comes from UIStarter.Services rather than the constructor, and is used only to resolve
        /// pages for the frame.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;
        private readonly MainNavigationServiceWrapper _mainNavigationServiceWrapper;
        private readonly MainPageViewModel _mainPageViewModel;

        public MainPage(
            ILogger logger,
            MainPageViewModel mainPageViewModel,
            MainNavigationServiceWrapper mainNavigationServiceWrapper
        )
        {
            InitializeComponent();
            _logger = logger;
            _mainPageViewModel = mainPageViewModel;
            DataContext = _mainPageViewModel;
            _mainNavigationServiceWrapper = mainNavigationServiceWrapper;
            _serviceProvider = UIStarter.Services;
            // The two delegates give page creation and parameter changes to this page's handlers,
            // while the enter and leave events drive tab syncing and view model activation.
            NavFrame.PageLeave += NavFrame_PageLeave;
            NavFrame.PageEnter += NavFrame_PageEnter;
            NavFrame.CreatePageDelegate = NavFrame_CreatePage;
            NavFrame.ChangeCurrentPageParameterDelegate = NavFrame_ChangePageParameter;
            NavTab.SelectionChanged += NavTab_SelectionChanged;
            // Each tab carries the page type it opens; Parameter stays null here, so these two
            // tabs differ only by page type.
            NavInstalled.Content = new NavTabItemData
            {
                PageType = typeof(UninstallPage),
            };
            NavForAllApps.Content = new NavTabItemData
            {
                PageType = typeof(InstallPage),
            };
            this.Loaded += MainPage_Loaded;
            this.Unloaded += MainPage_Unloaded;
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing on Loaded and removing on Unloaded means requests reach the frame only
            // while the page is in the tree, and a reload after an unload does not stack duplicate
            // handlers.
            _mainNavigationServiceWrapper.GoNavigate += MainNavigationServiceWrapper_GoNavigate;
            _mainNavigationServiceWrapper.GoForward += MainNavigationServiceWrapper_GoForward;
            _mainNavigationServiceWrapper.GoBack += MainNavigationServiceWrapper_GoBack;

            var tabItems = NavTab.Items.Cast<IxtelinTabItem>().ToList();
            // InitPage picks the starting tab by page type; when it is null or matches no tab, the
            // current selection is kept, with the first tab as fallback.
            var initPageType = _mainPageViewModel.InitPage;
            if (initPageType != null)
            {
                var item = tabItems.FirstOrDefault(x => (x.Content as NavTabItemData)?.PageType == initPageType);
                // Setting the selection raises SelectionChanged, and that handler navigates
                // because IsLoaded is already true inside the Loaded handler.
                if (item != null && !ReferenceEquals(item, NavTab.SelectedItem))
                {
                    NavTab.SelectedItem = item;
                }
            }

            if (NavTab.SelectedItem == null && tabItems.Count > 0)
            {
                NavTab.SelectedItem = tabItems[0];
            }

            // This covers the case where no selection change happened above, for example when the
            // wanted tab was already selected, so the frame still gets its first page.
            if (NavFrame.CurrentHistoryEntry == null)
            {
                var data = ((NavTab.SelectedItem as IxtelinTabItem)?.Content as NavTabItemData);
                if (data != null)
                {
                    NavFrame.Navigate(data.PageType, data.Parameter, IxtelinFrameTransitionDirections.Forward, true);
                }
            }
        }

        private void MainPage_Unloaded(object sender, RoutedEventArgs e)
        {
            _mainNavigationServiceWrapper.GoNavigate -= MainNavigationServiceWrapper_GoNavigate;
            _mainNavigationServiceWrapper.GoForward -= MainNavigationServiceWrapper_GoForward;
            _mainNavigationServiceWrapper.GoBack -= MainNavigationServiceWrapper_GoBack;
        }

        private void MainNavigationServiceWrapper_GoNavigate(object? sender, MainNavigationServiceWrapperNavigateArgs e)
        {
            // Wrapper navigations always use the forward transition direction, whatever page they
            // target.
            NavFrame.Navigate(e.PageType, e.Parameter, IxtelinFrameTransitionDirections.Forward, e.IsUseAnimation);
        }

        private void MainNavigationServiceWrapper_GoForward(object? sender, EventArgs e)
        {
            NavFrame.Forward(true);
        }

        private void MainNavigationServiceWrapper_GoBack(object? sender, EventArgs e)
        {
            NavFrame.Back(true);
        }

        private void NavTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made before the page is loaded are ignored; the Loaded handler
            // does the first navigation itself.
            if (!IsLoaded)
            {
                return;
            }

            NavTabItemData? currentData = null;
            NavTabItemData? previousData = null;
            int currentIndex = -1;
            int previousIndex = -1;

            // Only the first added item and the first removed item are read; their indexes in the
            // tab list set the transition direction below.
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                currentData = ((e.AddedItems[0] as IxtelinTabItem)?.Content as NavTabItemData);
                currentIndex = NavTab.Items.IndexOf(e.AddedItems[0]);
            }

            if (e.RemovedItems != null && e.RemovedItems.Count > 0)
            {
                previousData = ((e.RemovedItems[0] as IxtelinTabItem)?.Content as NavTabItemData);
                previousIndex = NavTab.Items.IndexOf(e.RemovedItems[0]);
            }

            try
            {
                if (currentData != null)
                {
                    var currentEntry = NavFrame.CurrentHistoryEntry;
                    // Skips navigation when the frame's current entry already has this tab's page
                    // type and parameter, so a selection set to mirror the frame does not navigate
                    // again; parameters are compared by reference.
                    if (currentEntry == null
                        || currentEntry.PageType != currentData.PageType
                        || currentEntry.Parameter != currentData.Parameter)
                    {
                        // With no previous tab, as on a first selection, the frame just moves
                        // forward.
                        if (previousData == null)
                        {
                            NavFrame.Navigate(currentData.PageType, currentData.Parameter, IxtelinFrameTransitionDirections.Forward, true);
                        }
                        else if (currentData.PageType == previousData.PageType)
                        {
                            // Two tabs that open the same page type reuse the current page and
                            // only swap its parameter; if the parameter also matches, nothing
                            // happens.
                            if (currentData.Parameter != previousData.Parameter)
                            {
                                NavFrame.ChangeCurrentPageParameter(currentData.Parameter);
                            }
                        }
                        else if (currentIndex > previousIndex)
                        {
                            NavFrame.Navigate(currentData.PageType, currentData.Parameter, IxtelinFrameTransitionDirections.Forward, true);
                        }
                        else
                        {
                            NavFrame.Navigate(currentData.PageType, currentData.Parameter, IxtelinFrameTransitionDirections.Back, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so they do not escape the event handler; the
                // selection stays on the new tab even if the frame did not follow.
                _logger.LogError(ex, "Main page navigation failed.");
            }
        }

        private object NavFrame_CreatePage(Type pageType, object? parameter)
        {
            // Pages are resolved by type, so each page type must be registered with the service
            // provider.
            var page = _serviceProvider.GetService(pageType);
            // The data context is checked first, so a view model that implements
            // ICanReceiveNavigationParameter gets the parameter even if the page implements it
            // too; only one of them is set.
            if (page is FrameworkElement element && element.DataContext is ICanReceiveNavigationParameter contextReceiver)
            {
                contextReceiver.NavigationParameter = parameter;
            }
            else if (page is ICanReceiveNavigationParameter receiver)
            {
                receiver.NavigationParameter = parameter;
            }

            return page;
        }

        private void NavFrame_ChangePageParameter(object? page, object? parameter)
        {
            // Same priority as NavFrame_CreatePage: the data context wins over the page, and the
            // method returns after setting it.
            if (page is FrameworkElement element && element.DataContext is ICanReceiveNavigationParameter contextReceiver)
            {
                contextReceiver.NavigationParameter = parameter;
                return;
            }

            if (page is ICanReceiveNavigationParameter receiver)
            {
                receiver.NavigationParameter = parameter;
            }
        }

        private void NavFrame_PageEnter(object? sender, IxtelinFramePageEnterEventArgs e)
        {
            // The page's view model is checked first, then the page itself; setting IsActive to
            // true lets an ObservableRecipient register its messenger handlers.
            var observableRecipient = e.Page is FrameworkElement element
                ? element.DataContext as ObservableRecipient
                : e.Page as ObservableRecipient;
            if (observableRecipient != null)
            {
                observableRecipient.IsActive = true;
            }

            if (e.Page != null)
            {
                var pageType = e.Page.GetType();
                // Tabs are matched by the entered page's runtime type, so the tab strip follows
                // the frame after back, forward or wrapper navigation.
                var matchedItems = NavTab.Items.Cast<IxtelinTabItem>()
                    .Where(x => (x.Content as NavTabItemData)?.PageType == pageType)
                    .ToList();

                IxtelinTabItem? selected = null;
                if (matchedItems.Count == 1)
                {
                    selected = matchedItems[0];
                }
                else if (matchedItems.Count >= 2)
                {
                    // When several tabs share this page type, the parameter picks the tab;
                    // parameters are compared by reference.
                    selected = matchedItems.FirstOrDefault(x => (x.Content as NavTabItemData)?.Parameter == e.Parameter);
                    if (selected == null)
                    {
                        // If no parameter matches, a selection already on one of these tabs is
                        // left alone; otherwise the first matching tab is chosen.
                        selected = matchedItems.Cast<object>().Contains(NavTab.SelectedItem) ? null : matchedItems[0];
                    }
                }

                if (selected != null && !ReferenceEquals(NavTab.SelectedItem, selected))
                {
                    NavTab.SelectedItem = selected;
                }
            }
        }

        private void NavFrame_PageLeave(object? sender, IxtelinFramePageLeaveEventArgs e)
        {
            var observableRecipient = e.Page is FrameworkElement element
                ? element.DataContext as ObservableRecipient
                : e.Page as ObservableRecipient;
            if (observableRecipient != null)
            {
                // Deactivating lets an ObservableRecipient unregister its messenger handlers once
                // its page is left.
                observableRecipient.IsActive = false;
            }
        }
    }

    internal class NavTabItemData
    {
        /// <summary>
        /// This must be set by the initializer; default! only silences the nullable warning, and
        /// the property starts out null.
        /// </summary>
        public Type PageType { get; set; } = default!;
        public object? Parameter { get; set; }
    }
}
