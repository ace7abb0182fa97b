/*
 * Combines one application's server manifest entry and its locally detected state into an install
 * job, with one module item per module name. Module names come from the server list first, or from
 * the local list when the server has none. AppInstallItem sends status and error-code reads and
 * writes to the local app, owns a lazily created cancellation source, and rolls module progress up
 * into the app's own progress. AppModuleInstallItem stores only a module name and looks the module
 * up in both lists on every access, so replacing list entries through its setters changes what
 * later reads return. It also names installer files, removes older ones from a folder and maps
 * installer exit codes to error codes.
 */
using Ixtelin.Installer.Core.Common;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Core.Models.ServerManifest;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

#pragma warning disable 1591

namespace Ixtelin.Installer.Core.Install
{
    internal class AppInstallItem : IDisposable
    {
        private readonly IxtelinServerApp _serverApp;
        private readonly IxtelinLocalApp _localApp;
        private readonly List<AppModuleInstallItem> _appModuleInstallItems;
        private bool _disposed;
        private CancellationTokenSource _cts;

        public AppInstallItem(IxtelinServerApp serverApp, IxtelinLocalApp localApp, InstallOverrideTypes overrideType)
        {
            _serverApp = serverApp;
            _localApp = localApp;
            _appModuleInstallItems = new List<AppModuleInstallItem>();
            // The local list is used only when serverApp or its Modules is null; a non-null but
            // empty server list gives an empty result, so no module items are created even if the
            // local app lists modules.
            var appModuleList = serverApp?.Modules?.Select(x => x.ModuleInternalName).ToList() ?? localApp?.Modules?.Select(x => x.ModuleInternalName).ToList();
            if (appModuleList != null)
            {
                foreach (var moduleInternalName in appModuleList)
                {
                    // Each item gets both apps and just the name, so a module added to either list
                    // after construction is still found by name later.
                    _appModuleInstallItems.Add(new AppModuleInstallItem(serverApp, localApp, moduleInternalName));
                }
            }

            OverrideType = overrideType;
        }

        #region Properties

        public string AppInternalName
        {
            get
            {
                // The server name wins when both apps exist; with neither, the name is an empty
                // string rather than null.
                if (_serverApp != null) return _serverApp.AppInternalName;
                return _localApp?.InternalName ?? string.Empty;
            }
        }

        public IxtelinServerApp ServerApp
        {
            get { return _serverApp; }
        }

        public IxtelinLocalApp LocalApp
        {
            get { return _localApp; }
        }

        public List<AppModuleInstallItem> AppModuleInstallItems
        {
            get { return _appModuleInstallItems; }
        }

        public AppModuleInstallItem PrimaryModuleInstallItem
        {
            // IsPrimary is read from the local module, so with no local app no item is primary and
            // this returns null.
            get { return _appModuleInstallItems.FirstOrDefault(x => x.IsPrimary); }
        }

        public InstallStatus InstallStatus
        {
            get
            {
                // Without a local app the status reads as None and any assignment is silently
                // dropped; the error code property below follows the same rule.
                if (_localApp == null)
                    return InstallStatus.None;
                return _localApp.InstallStatus;
            }
            set
            {
                if (_localApp != null)
                    _localApp.InstallStatus = value;
            }
        }

        public InstallerErrorCodes InstallerErrorCode
        {
            get
            {
                if (_localApp == null)
                    return InstallerErrorCodes.None;
                return _localApp.InstallerErrorCode;
            }
            set
            {
                if (_localApp != null)
                    _localApp.InstallerErrorCode = value;
            }
        }

        /// <summary>
        /// Both uninstall values come only from the local primary module and are null when it or
        /// the local app is missing.
        /// </summary>
        public string UninstallerPath { get { return _localApp?.PrimaryModule?.UninstallerPath; } }

        public string UninstallArguments { get { return _localApp?.PrimaryModule?.UninstallerArgs; } }

        public InstallOverrideTypes OverrideType { get; set; }

        /// <summary>
        /// The source is created on first read. After Dispose this returns CancellationToken.None,
        /// which can never be cancelled. After ResetCancelToken a new source is created, so tokens
        /// handed out earlier stay cancelled and are not tied to the new one.
        /// </summary>
        public CancellationToken CT
        {
            get
            {
                if (_cts == null)
                {
                    if (_disposed)
                    {
                        return CancellationToken.None;
                    }
                    _cts = new CancellationTokenSource();
                }
                return _cts.Token;
            }
        }

        public bool IsCancellationRequested
        {
            // False when no source has been created yet, so nothing reads as cancelled before CT
            // or TryCancel is used.
            get { return _cts?.IsCancellationRequested ?? false; }
        }

        public void TryCancel()
        {
            if (_disposed)
            {
                return;
            }

            // Creating the source here records a cancel requested before anyone read CT; the next
            // CT read returns this already cancelled token.
            if (_cts == null)
                _cts = new CancellationTokenSource();

            if (!_cts.IsCancellationRequested)
                _cts.Cancel();
        }

        public void ResetCancelToken()
        {
            if (_disposed)
            {
                return;
            }

            // Only a cancelled source is dropped; an uncancelled one is kept, so tokens already
            // given out stay linked to future TryCancel calls.
            if (_cts?.IsCancellationRequested ?? false)
            {
                _cts.Dispose();
                _cts = null;
            }
        }
        #endregion

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Setting the flag first makes CT return None and makes TryCancel and ResetCancelToken
            // do nothing from here on.
            _disposed = true;

            _cts?.Dispose();
            _cts = null;
        }

        public void CalculateTotalInstallProgress()
        {
            if (LocalApp?.Modules == null) return;

            long totalDownloadBytes = 0;
            long downloadedBytes = 0;
            double installProgressPercentage = 0;
            // Every module weighs the same, including those with no progress object, which count
            // as 0%: with four modules the weight is 0.25, and percentages 100, 50, 0 and null
            // give 37.5. Byte counts are summed without weighting.
            var moduleWeight = LocalApp.Modules.Count >= 1 ? 1D / LocalApp.Modules.Count : 0;

            foreach (var module in LocalApp.Modules)
            {
                var progress = module.InstallProgress;
                if (progress == null) continue;

                totalDownloadBytes += progress.TotalDownloadBytes;
                downloadedBytes += progress.DownloadedBytes;
                installProgressPercentage += progress.InstallProgressPercentage * moduleWeight;
            }

            // The totals are written only if the local app has a progress object; otherwise the
            // computed values are discarded.
            var appInstallProgress = LocalApp?.InstallProgress;
            if (appInstallProgress != null)
            {
                appInstallProgress.TotalDownloadBytes = totalDownloadBytes;
                appInstallProgress.DownloadedBytes = downloadedBytes;
                appInstallProgress.InstallProgressPercentage = installProgressPercentage;
            }
        }

        public override string ToString()
        {
            return AppInternalName;
        }
    }

    /// <summary>
    /// Identifies one module of an app only by its internal name and resolves its server and local
    /// entries by that name on each access.
    /// </summary>
    internal class AppModuleInstallItem
    {
        private readonly IxtelinServerApp _serverApp;
        private readonly IxtelinLocalApp _localApp;
        private readonly string _moduleInternalName;

        public AppModuleInstallItem(IxtelinServerApp serverApp, IxtelinLocalApp localApp, string moduleInternalName)
        {
            _serverApp = serverApp;
            _localApp = localApp;
            _moduleInternalName = moduleInternalName;
        }

        #region Properties
        public IxtelinServerAppModule ServerAppModule
        {
            get
            {
                if (_serverApp == null || _serverApp.Modules == null)
                    return null;

                // List.Find returns the first entry with a matching name, or null when there is
                // none.
                return _serverApp.Modules.Find(x => x.ModuleInternalName == _moduleInternalName);
            }
            // Replaces the matching entry in place, removes it when value is null, or appends
            // value when no entry matches; does nothing when the server app or its module list is
            // null.
            set
            {
                var serverAppModuleList = _serverApp?.Modules;
                if (serverAppModuleList == null)
                {
                    return;
                }

                var serverAppModule = serverAppModuleList.Find(x => x.ModuleInternalName == _moduleInternalName);
                if (serverAppModule != null)
                {
                    if (value != null)
                    {
                        var index = serverAppModuleList.IndexOf(serverAppModule);
                        serverAppModuleList[index] = value;
                    }
                    else
                    {
                        serverAppModuleList.Remove(serverAppModule);
                    }
                }
                else
                {
                    if (value != null)
                    {
                        serverAppModuleList.Add(value);
                    }
                }
            }
        }

        public IxtelinLocalAppModule LocalAppModule
        {
            get
            {
                return _localApp?.Modules?.Find(x => x.ModuleInternalName == _moduleInternalName);
            }
            // Same replace, remove or append rules as ServerAppModule, applied to the local module
            // list.
            set
            {
                var localAppModuleList = _localApp?.Modules;
                if (localAppModuleList == null)
                {
                    return;
                }

                var localAppModule = localAppModuleList.Find(x => x.ModuleInternalName == _moduleInternalName);
                if (localAppModule != null)
                {
                    if (value != null)
                    {
                        var index = localAppModuleList.IndexOf(localAppModule);
                        localAppModuleList[index] = value;
                    }
                    else
                    {
                        localAppModuleList.Remove(localAppModule);
                    }
                }
                else
                {
                    if (value != null)
                    {
                        localAppModuleList.Add(value);
                    }
                }
            }
        }

        public string Name
        {
            get { return _moduleInternalName; }
        }

        public Version CurrentVersion
        {
            get
            {
                // Falls back to new Version(), which is 0.0, when the local module is missing.
                return LocalAppModule == null ? new Version() : LocalAppModule.ModuleVersion;
            }
            set
            {
                var localAppModule = LocalAppModule;
                if (localAppModule != null)
                    localAppModule.ModuleVersion = value;
            }
        }

        public bool IsPrimary
        {
            get { return LocalAppModule?.IsPrimary ?? false; }
        }

        public string InstallArguments
        {
            // These server-backed strings read as empty instead of null when the server module or
            // its field is missing.
            get { return ServerAppModule == null || ServerAppModule.InstallParameters == null ? string.Empty : ServerAppModule.InstallParameters; }
        }

        public string InstallLocationArguments
        {
            get { return ServerAppModule == null || ServerAppModule.InstallLocation == null ? string.Empty : ServerAppModule.InstallLocation; }
        }

        public string DownloadURL
        {
            get { return ServerAppModule == null || ServerAppModule.DownloadUrl == null ? string.Empty : ServerAppModule.DownloadUrl; }
        }

        public bool InstallRequireReboot
        {
            get { return ServerAppModule?.InstallRequireReboot ?? false; }
        }

        #endregion

        public string GetInstallerFileName()
        {
            var module = ServerAppModule;
            // Uses the server module's name and version text with spaces turned into underscores:
            // "Foo Bar" with "2.1" gives "Foo_Bar_2.1.exe", and with no server module the result
            // is "_.exe".
            return $"{module?.ModuleInternalName}_{module?.ModuleVersion}.exe".Replace(' ', '_');
        }

        /// <summary>
        /// Deletes this module's installers in folder whose version is older than saveVersion,
        /// which defaults to the parsed server module version. It returns without deleting anything
        /// when the name is empty, that version cannot be parsed or the folder does not exist.
        /// </summary>
        public void TryDeleteTheOldInstallerFile(string folder, Version saveVersion = null)
        {
            var serverAppModule = ServerAppModule;
            var moduleInternalName = serverAppModule?.ModuleInternalName;
            if (string.IsNullOrEmpty(moduleInternalName))
            {
                return;
            }

            if (saveVersion == null)
            {
                if (!Version.TryParse(serverAppModule?.ModuleVersion, out saveVersion))
                {
                    return;
                }
            }

            var directoryInfo = new DirectoryInfo(folder);
            if (!directoryInfo.Exists)
            {
                return;
            }

            var searchPattern = $"{moduleInternalName}_*.exe".Replace(' ', '_');
            // The version is the text after the module's own name and an underscore, so another
            // module whose name starts with this one and an underscore does not match.
            var regex = new Regex("^" + Regex.Escape(moduleInternalName.Replace(' ', '_')) + @"_(?<version>[^_]+)\.exe$");
            // The wildcard only narrows the listing to the top folder; the regex does the exact
            // check. A file whose version text fails Version.TryParse, such as "Foo_Bar_beta.exe",
            // is kept.
            var files = directoryInfo.GetFiles(searchPattern, SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                var match = regex.Match(file.Name);
                if (match.Success)
                {
                    var compareVersion = match.Groups["version"].Value;
                    if (Version.TryParse(compareVersion, out var fileVersion))
                    {
                        // With saveVersion 2.0, a 1.9 file is deleted while 2.0 and 2.1 are kept.
                        // Delete errors are swallowed so one locked file does not stop the loop.
                        if (fileVersion >= saveVersion) continue;
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The server ErrorMapping is keyed by the exit code in decimal text. A mapped entry is
        /// converted with GetLwiErrorCode. When there is no mapping, or the mapping yields
        /// UnknownError, the raw exit code is cast straight to the enum, so codes with no named
        /// member pass through as their numeric value.
        /// </summary>
        public InstallerErrorCodes ParseInstallerErrorCode(int errorCode)
        {
            var errorCodeStr = errorCode.ToString();
            var errorMapping = ServerAppModule?.ErrorMapping;
            if (errorMapping != null && errorMapping.ContainsKey(errorCodeStr))
            {
                var code = errorMapping[errorCodeStr].GetLwiErrorCode();
                if (code == InstallerErrorCodes.UnknownError)
                {
                    code = (InstallerErrorCodes)errorCode;
                }
                return code;
            }
            else
            {
                return (InstallerErrorCodes)errorCode;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", _moduleInternalName, CurrentVersion);
        }
    }
}
