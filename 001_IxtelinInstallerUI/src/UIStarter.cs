/*
 * Startup runs in a fixed order. Switches are parsed, then the culture's strings are loaded so
 * that later services and views find their texts. Logger, analytics and configuration are created
 * next and put into one dependency-injection container together with the hub and the UI services.
 * The cache folders and the window are touched only after the container is built, and Services
 * keeps the container for lookups elsewhere.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using Ixtelin.Analytics;
using Ixtelin.Installer.Core;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Error;
using Ixtelin.Installer.UI.Language.Service;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.Toast;
using Ixtelin.Installer.UI.View;
using Ixtelin.Installer.UI.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixtelin.Installer.UI
{
    /// <summary>
    /// Starts the UI: reads the command line, creates the engine and the services, registers
    /// every view and view model, and shows the main window on the loading page.
    /// </summary>
    public static class UIStarter
    {
        /// <summary>
        /// Shared program-data folder holding the hub's Data, Cache and Download subfolders.
        /// </summary>
        private static readonly string RootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin", "Installer2");

        /// <summary>
        /// Null until Start has built the container.
        /// </summary>
        public static IServiceProvider Services { get; private set; }

        public static void Start(string[] args)
        {
            // Logs only to the debug output, at Information and above.
            var logger = LoggerFactory.Create(builder => builder.AddDebug().SetMinimumLevel(LogLevel.Information)).CreateLogger("Ixtelin.Installer");
            var startupOption = ParseStartupOption(args, logger);
            // An unknown or missing culture falls back to en-US in LanguageService.
            LanguageService.Initialize(startupOption.Culture);

            var configuration = InstallerConfiguration.Load();
            var analytics = new IxtelinAnalytics(Config.AnalyticsServerRoot);
            // Not awaited: startup continues, and only a faulted send is logged as a warning.
            analytics.SendLaunchEventAsync(LaunchEventTypes.Launch).ContinueWith(t => logger.LogWarning($"Launch event failed: {t.Exception}"), TaskContinuationOptions.OnlyOnFaulted);

            var services = new ServiceCollection();
            services.AddSingleton(logger);
            services.AddSingleton(startupOption);
            services.AddSingleton(analytics);
            services.AddSingleton(sp => new KinesisBigDataClient(configuration, logger));
            // The default named HttpClient uses Http2Handler as its primary handler; the hub gets
            // the factory.
            services.AddHttpClient(Options.DefaultName).ConfigurePrimaryHttpMessageHandler(() => new Http2Handler());
            services.AddSingleton(sp => new InstallerHub(logger, sp.GetRequiredService<IHttpClientFactory>(), configuration, analytics,
                Path.Combine(RootFolder, "Data"), Path.Combine(RootFolder, "Cache"), Path.Combine(RootFolder, "Download")));
            // Forwarding registrations like this one and those below make the interface and the
            // concrete type return one shared instance; two separate AddSingleton registrations
            // would create two.
            services.AddSingleton<IInstallerHub>(sp => sp.GetRequiredService<InstallerHub>());

            services.AddSingleton<TopNavigationService>();
            services.AddSingleton<ITopNavigationService>(sp => sp.GetRequiredService<TopNavigationService>());
            services.AddSingleton<MainNavigationServiceWrapper>();
            // Gets the singleton wrapper, the same instance MainPage listens to.
            services.AddSingleton<IMainNavigationService, MainNavigationService>();
            services.AddSingleton<DialogService>();
            services.AddSingleton<IDialogService>(sp => sp.GetRequiredService<DialogService>());
            services.AddSingleton<TransientNotificationService>();
            services.AddSingleton<ITransientNotificationService>(sp => sp.GetRequiredService<TransientNotificationService>());
            services.AddSingleton<IPopupService, PopupService>();
            services.AddSingleton<ToastNotificationHelper>();
            services.AddSingleton<UpdateRepairRecordService>();

            // Pages and their view models keep their state while the app runs; the feedback
            // dialog is new each time.
            services.AddSingleton<MainWindow>();
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<InstallingAppListDropdownViewModel>();
            services.AddSingleton<SplashLoadingPage>();
            services.AddSingleton<SplashLoadingViewModel>();
            services.AddSingleton<SplashDevicePage>();
            services.AddSingleton<SplashDeviceViewModel>();
            services.AddSingleton<SplashLicensePage>();
            services.AddSingleton<SplashLicenseViewModel>();
            services.AddSingleton<MainPage>();
            services.AddSingleton<MainPageViewModel>();
            services.AddSingleton<InstallPage>();
            services.AddSingleton<InstallPageViewModel>();
            services.AddSingleton<UninstallPage>();
            services.AddSingleton<InstalledPageViewModel>();
            services.AddTransient<PopupUninstallFeedbackUserControl>();
            services.AddTransient<UninstallFeedbackViewModel>();
            Services = services.BuildServiceProvider();

            // Resolving the hub creates it here, before any window exists.
            var hub = Services.GetRequiredService<InstallerHub>();
            // Stored before MainWindow is resolved, so the folders are in place when the window is
            // constructed.
            Application.Current.Properties["AppIconCachePath"] = hub.IconCacheFolder;
            Application.Current.Properties["DownloadCachePath"] = hub.DownloadFolder;

            var mainWindow = Services.GetRequiredService<MainWindow>();
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Services.GetRequiredService<ITopNavigationService>().Navigate(typeof(SplashLoadingPage));
        }

        /// <summary>
        /// One switch per StartupOption property, named after it: "-Culture de-DE" for a text,
        /// "-IsUninstall" for a flag. An unknown switch is logged and passed over.
        /// </summary>
        private static StartupOption ParseStartupOption(string[] args, ILogger logger)
        {
            var option = new StartupOption();
            for (var i = 0; i < args.Length; i++)
            {
                // Leading dashes and slashes are stripped and the rest matched case-insensitively
                // to a public property, so "--culture" and "/CULTURE" both find Culture.
                var property = typeof(StartupOption).GetProperty(args[i].TrimStart('-', '/'), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Since && binds tighter than ||, this skips an argument that has no leading - or
                // /, or one that names no property.
                if (!args[i].StartsWith('-') && !args[i].StartsWith('/') || property == null)
                {
                    logger.LogWarning($"Unknown command-line switch: {args[i]}");
                    continue;
                }

                if (property.PropertyType == typeof(bool))
                {
                    // A bool switch takes no value; its presence alone sets true.
                    property.SetValue(option, true);
                }
                else if (i + 1 < args.Length)
                {
                    // Takes the next argument as the value and skips past it, so "/culture fr-FR"
                    // sets Culture to "fr-FR"; a text switch at the very end is left unset.
                    property.SetValue(option, args[++i]);
                }
            }
            return option;
        }
    }
}
