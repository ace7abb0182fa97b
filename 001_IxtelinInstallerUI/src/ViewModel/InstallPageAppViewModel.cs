using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Extensions.Logging;

using Ixtelin.Installer.Core.Common;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Resources.Images;

namespace Ixtelin.Installer.UI.ViewModel;

/// <summary>
/// The view model of App list item.
/// </summary>
public class InstallPageAppViewModel : ObservableRecipient
{
    private readonly IInstallerHub _installerHub;
    private readonly ILogger _logger;
    private IxtelinServerApp _serverApp;

    /// <summary>
    /// Initializes a new instance of the <see cref="InstallPageAppViewModel"/> class.
    /// </summary>
    /// <param name="installerHub">Provide the data for the installer.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="serverApp">Represent the Ixtelin server app.</param>
    public InstallPageAppViewModel(
        IInstallerHub installerHub,
        ILogger logger,
        IxtelinServerApp serverApp)
    {
        _installerHub = installerHub;
        _logger = logger;
        _serverApp = serverApp;
    }

    /// <summary>
    /// Gets the server app data model.
    /// </summary>
    public IxtelinServerApp ServerApp => _serverApp;

    /// <summary>
    /// Gets the app icon uri.
    /// </summary>
    public Uri? AppIcon
    {
        get
        {
            if (_serverApp != null)
            {
                if (!string.IsNullOrEmpty(_serverApp.Metadata.AppIconUrl) && Uri.TryCreate(_serverApp.Metadata.AppIconUrl, UriKind.RelativeOrAbsolute, out var appIconUri))
                {
                    return appIconUri;
                }
            }

            // Falls back to the empty image when there is no server app or the icon URL is empty
            // or cannot be parsed.
            return ImageUris.Empty;
        }
    }

    /// <summary>
    /// Gets a bool value indicating whether the app is new.
    /// </summary>
    public bool IsNew
    {
        // New and Beta tags only show for apps that are neither installed nor have an update
        // pending.
        get => IsInstalled == false
            && IsUpdateAvailable == false
            && _serverApp?.Metadata?.AppTag?.TagCode == IxtelinAppLocalTag.New;
    }

    /// <summary>
    /// Gets a bool value indicating whether the app is beta version.
    /// </summary>
    public bool IsBeta
    {
        get => IsInstalled == false
            && IsUpdateAvailable == false
            && _serverApp?.Metadata?.AppTag?.TagCode == IxtelinAppLocalTag.Beta;
    }

    /// <summary>
    /// Gets a bool value indicating whether is already installed.
    /// </summary>
    public bool IsInstalled
    {
        get
        {
            if (_serverApp?.LocalApp is { } app)
            {
                // An app with a newer server version counts as not installed, so IsInstalled and
                // IsUpdateAvailable are never both true.
                return IsUpdateAvailable == false
                    && (app.InstallStatus.IsInUpdateRange() || app.InstallStatus.IsReadyToLaunch());
            }

            return false;
        }
    }

    /// <summary>
    /// Gets a bool value indicating whether a newer version is available.
    /// </summary>
    public bool IsUpdateAvailable
    {
        get
        {
            var serverVersion = _serverApp?.GetVersion();
            // The local version comes from the hub's installed list by exact, case-sensitive name,
            // not from ServerApp.LocalApp.
            var localVersion = _installerHub.GetInstalledApps().Find(x => x.InternalName == _serverApp.AppInternalName)?.Version;

            // False when either version is missing, so an app not installed locally never shows as
            // updatable.
            return serverVersion != null && localVersion != null && serverVersion > localVersion;
        }
    }

    /// <summary>
    /// Re-evaluate the states of each properties of the resources.
    /// </summary>
    public void NotifyPropertyChanged()
    {
        // The state properties are computed, so the view only sees new values when they are raised
        // here after the server or local data changes.
        OnPropertyChanged(nameof(ServerApp));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(IsBeta));
        OnPropertyChanged(nameof(IsUpdateAvailable));
        OnPropertyChanged(nameof(IsInstalled));
    }
}
