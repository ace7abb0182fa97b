/*
 * Keeps an in-memory copy of a JSON file that lists installed apps and their modules, and raises
 * added, removed and updated events when it changes. The file is guarded by a machine-wide named
 * mutex and taken into account by every process using this class. Every change follows the same
 * order: reload the file if another process wrote it, take the lock and then the mutex, change the
 * in-memory root, save it, and record the file's write time. The watcher compares that recorded
 * time with the file's write time, so a save made here is not reloaded as a foreign change. Events
 * are raised only after the lock and mutex are released.
 */
namespace Ixtelin.Installer.Core.Install
{
    using Ixtelin.Installer.Core.Events;
    using Ixtelin.Installer.Core.Models;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Linq;
    using Microsoft.Extensions.Logging;
    using System.Text.Json;

    internal class InstalledRegistry : IDisposable
    {
        public event EventHandler<InstalledAppAddedArgs> InstalledAppAdded;
        public event EventHandler<InstalledAppRemovedArgs> InstalledAppRemoved;
        public event EventHandler<InstalledAppUpdatedArgs> InstalledAppUpdated;

        /// <summary>
        /// A named system mutex, so every process that opens this name on the machine waits on the
        /// same object before reading or writing the file.
        /// </summary>
        private const string SharedStatusMutexName = "IxtelinInstallerInstalledRegistryMutex";
        private readonly ILogger _logger;
        private readonly string _dataFolder;
        private readonly string _installedRegistryFilePath;

        private readonly Mutex _sharedStatusMutex;

        private readonly object _lock = new object();
        /// <summary>
        /// Can be null if the first load failed, and every reader below handles that case. Writers
        /// change this object in place rather than copying it.
        /// </summary>
        private InstalledRegistryRoot _currentInstalledRegistry;
        private FileSystemWatcher _installedRegistryWatcher;
        /// <summary>
        /// The file's write time as of the last load or save done here. A watcher event whose file
        /// time matches this value is skipped.
        /// </summary>
        private DateTime _lastWriteTime;
        private bool _disposed;

        public InstalledRegistry(string dataFolder, ILogger logger)
        {
            _dataFolder = dataFolder;
            _logger = logger;
            _installedRegistryFilePath = Path.Combine(dataFolder, Config.InstalledRegistryFileName);

            // Not owned on creation, so the constructor has to acquire it itself.
            _sharedStatusMutex = new Mutex(false, SharedStatusMutexName);

            try
            {
                // Holds the mutex while the file is first created or loaded, so another process
                // cannot write it halfway through.
                _sharedStatusMutex.WaitOne();
                StartInstalledRegistryMonitoring();
            }
            finally
            {
                _sharedStatusMutex.ReleaseMutex();
            }
        }

        public void AddOrUpdateApp(IxtelinLocalApp app)
        {
            AddOrUpdateApps(new IxtelinLocalApp[] { app });
        }

        public void AddOrUpdateApps(IEnumerable<IxtelinLocalApp> apps)
        {
            List<IxtelinLocalApp> addedApps = new List<IxtelinLocalApp>();
            List<IxtelinLocalApp> updatedApps = new List<IxtelinLocalApp>();
            // Takes in another process's write that our watcher has not reloaded yet, so the save
            // below does not overwrite it.
            Watcher_Changed(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, _dataFolder, Config.InstalledRegistryFileName));

            // The lock is always taken before the mutex, here and in every other method, so two
            // threads of one process cannot take them in opposite order.
            lock (_lock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                try
                {
                    _sharedStatusMutex.WaitOne();

                    var updatedRegistry = _currentInstalledRegistry;
                    // The root is null if the first load failed, and a fresh one is then started
                    // so the save below writes a valid file.
                    if (updatedRegistry == null)
                    {
                        updatedRegistry = new InstalledRegistryRoot();
                    }

                    if (updatedRegistry.LocalSlimApps == null)
                    {
                        updatedRegistry.LocalSlimApps = new List<IxtelinLocalAppSlim>();
                    }

                    if (updatedRegistry.LocalAppModules == null)
                    {
                        updatedRegistry.LocalAppModules = new List<IxtelinLocalAppModule>();
                    }

                    foreach (var app in apps)
                    {
                        // Matches names with exact case, unlike GetLocalApp, which ignores case.
                        var index = updatedRegistry.LocalSlimApps.FindIndex((x) => x.InternalName == app.InternalName);

                        // Add or update slim app
                        if (index >= 0)
                        {
                            // An existing entry keeps its original install time. Only a new entry
                            // gets the current UTC time.
                            updatedRegistry.LocalSlimApps[index] = new IxtelinLocalAppSlim(app, updatedRegistry.LocalSlimApps[index].LastInstalledTimeStamp);
                            updatedApps.Add(app);
                        }
                        else
                        {
                            updatedRegistry.LocalSlimApps.Add(new IxtelinLocalAppSlim(app, DateTime.UtcNow));
                            addedApps.Add(app);
                        }

                        // Add or update app modules
                        foreach (var module in app.Modules)
                        {
                            var moduleIndex = updatedRegistry.LocalAppModules.FindIndex((x) => x.ModuleInternalName == module.ModuleInternalName);
                            if (moduleIndex >= 0)
                            {
                                // A module that is already known is replaced only when its version
                                // differs. A module shared by several apps stays a single entry.
                                if (updatedRegistry.LocalAppModules[moduleIndex].ModuleVersion != module.ModuleVersion)
                                {
                                    updatedRegistry.LocalAppModules[moduleIndex] = module.Clone();
                                }
                            }
                            else
                            {
                                updatedRegistry.LocalAppModules.Add(module.Clone());
                            }
                        }
                    }

                    _currentInstalledRegistry = updatedRegistry;
                    // Records the new write time under the lock, so the watcher event caused by
                    // this save finds matching times and does nothing.
                    SaveInstalledRegistry(updatedRegistry, out _lastWriteTime);
                }
                finally
                {
                    _sharedStatusMutex.ReleaseMutex();
                }
            }

            // The events run outside the lock and mutex, so a handler can call back into this
            // class without blocking.
            foreach (var app in addedApps)
            {
                InstalledAppAdded?.Invoke(this, new InstalledAppAddedArgs(app));
            }

            foreach (var app in updatedApps)
            {
                InstalledAppUpdated?.Invoke(this, new InstalledAppUpdatedArgs(app));
            }
        }

        public void RemoveApp(string name)
        {
            IxtelinLocalApp removedApp = null;
            Watcher_Changed(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, _dataFolder, Config.InstalledRegistryFileName));

            lock (_lock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                try
                {
                    _sharedStatusMutex.WaitOne();

                    var registry = _currentInstalledRegistry;

                    if (registry?.LocalSlimApps != null)
                    {
                        var app = registry.LocalSlimApps.Find((x) => x.InternalName == name);
                        var modules = new List<IxtelinLocalAppModule>();
                        if (app != null)
                        {
                            removedApp = new IxtelinLocalApp();
                            removedApp.InternalName = name;
                            removedApp.PublicName = app.PublicName;
                            removedApp.Icon = app.Icon;
                            // Gives the local file path only for an absolute Icon URI. A relative
                            // or missing Icon gives an empty string.
                            removedApp.IconLocalPath = (app.Icon?.IsAbsoluteUri == true ? app.Icon.LocalPath : null) ?? string.Empty;
                            removedApp.DefaultToastIconLocalPath = app.DefaultToastIconLocalPath;
                            removedApp.UninstallToastIconLocalPath = app.UninstallToastIconLocalPath;
                            // This list is filled below with every module of the app that was
                            // found, including shared ones that stay in the registry.
                            removedApp.Modules = modules;
                            removedApp.InstallStatus = InstallStatus.ReadyToLaunch;
                            removedApp.InstallProgress = new InstallProgress();

                            // The app is removed before the module check, so the Any test below
                            // sees only the remaining apps and keeps a module that another app
                            // still lists.
                            registry.LocalSlimApps.Remove(app);

                            if (registry.LocalAppModules != null)
                            {
                                foreach (var moduleName in app.Modules)
                                {
                                    var module = registry.LocalAppModules.Find(x => x.ModuleInternalName == moduleName);

                                    if (module != null)
                                    {
                                        modules.Add(module);

                                        var isUsedByOtherApps = registry.LocalSlimApps.Any(x => x.Modules?.Contains(moduleName) == true);

                                        if (!isUsedByOtherApps)
                                        {
                                            registry.LocalAppModules.Remove(module);
                                        }
                                    }
                                }
                            }

                            // Saves only when the name was found. An unknown name leaves the file
                            // untouched and raises no event.
                            SaveInstalledRegistry(registry, out _lastWriteTime);
                        }
                    }
                }
                finally
                {
                    _sharedStatusMutex.ReleaseMutex();
                }
            }

            if (removedApp != null)
            {
                InstalledAppRemoved?.Invoke(this, new InstalledAppRemovedArgs(removedApp));
            }
        }

        public List<IxtelinLocalApp> GetApps()
        {
            lock (_lock)
            {
                var dbRoot = _currentInstalledRegistry;
                if (dbRoot != null)
                {
                    // Builds new app objects each time, but their Modules lists hold the
                    // registry's own module instances.
                    return dbRoot.GetLocalApps();
                }
                else
                {
                    return new List<IxtelinLocalApp>();
                }
            }
        }

        public IxtelinLocalApp GetApp(string name)
        {
            lock (_lock)
            {
                return _currentInstalledRegistry?.GetLocalApp(name);
            }
        }

        /// <summary>
        /// The app is read under the lock, but the scan runs without it. If the scan fails, the
        /// whole app is removed through RemoveApp, which also raises InstalledAppRemoved. An app
        /// that passes is returned as built by GetLocalApp.
        /// </summary>
        public IxtelinLocalApp ScanApp(string name)
        {
            IxtelinLocalApp app;
            lock (_lock)
            {
                app = _currentInstalledRegistry?.GetLocalApp(name);
            }
            if (app == null)
            {
                return null;
            }

            if (!AppScanner.ScanApp(app))
            {
                RemoveApp(app.InternalName);

                return null;
            }

            return app;
        }

        /// <summary>
        /// Copies the list, so callers can iterate it while the registry changes. The module
        /// objects themselves are shared.
        /// </summary>
        public List<IxtelinLocalAppModule> GetModules()
        {
            var modules = new List<IxtelinLocalAppModule>();
            lock (_lock)
            {
                var dbRoot = _currentInstalledRegistry;
                if (dbRoot?.LocalAppModules != null)
                {
                    foreach (var module in dbRoot.LocalAppModules)
                    {
                        modules.Add(module);
                    }
                }
            }

            return modules;
        }

        public IxtelinLocalAppModule GetModule(string name)
        {
            lock (_lock)
            {
                return _currentInstalledRegistry?.LocalAppModules?.FirstOrDefault((x) => x.ModuleInternalName == name);
            }
        }

        public IxtelinLocalAppModule ScanModule(string name)
        {
            IxtelinLocalAppModule module;
            // Takes in any change from another process before looking up the module.
            Watcher_Changed(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, _dataFolder, Config.InstalledRegistryFileName));
            lock (_lock)
            {
                module = _currentInstalledRegistry?.LocalAppModules?.FirstOrDefault((x) => x.ModuleInternalName == name);
            }
            if (module == null)
            {
                return null;
            }

            if (!AppScanner.ScanAppModule(module))
            {
                // Drops only the module entry. Apps that list its name stay, and GetLocalApps and
                // GetLocalApp skip the missing module. No event is raised.
                lock (_lock)
                {
                    var registry = _currentInstalledRegistry;

                    if (registry?.LocalAppModules != null)
                    {
                        try
                        {
                            _sharedStatusMutex.WaitOne();

                            registry.LocalAppModules.Remove(module);
                            _logger.LogWarning("Remove the module " + module.ModuleInternalName + " because the scan failed.");

                            SaveInstalledRegistry(registry, out _lastWriteTime);
                        }
                        finally
                        {
                            _sharedStatusMutex.ReleaseMutex();
                        }
                    }
                }
                return null;
            }

            return module;
        }

        /// <summary>
        /// Setting the flag under the lock makes later add and remove calls throw, and makes
        /// pending watcher events skip the reload. The watcher is unhooked before the mutex is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
            }

            var watcher = _installedRegistryWatcher;
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Changed -= Watcher_Changed;
                watcher.Dispose();
            }

            _sharedStatusMutex.Dispose();
        }

        private void StartInstalledRegistryMonitoring()
        {
            try
            {
                InstalledRegistryRoot installedRegistry;
                DateTime lastWriteTime;
                // A missing file is created with an empty root, so the watcher then has a file to
                // compare against.
                if (!File.Exists(_installedRegistryFilePath))
                {
                    _logger.LogInformation("Initialize installed.json");
                    installedRegistry = new InstalledRegistryRoot();
                    SaveInstalledRegistry(installedRegistry, out lastWriteTime);
                }
                else
                {
                    _logger.LogInformation("Load installed.json");
                    installedRegistry = LoadInstalledRegistry(out lastWriteTime);
                }
                _currentInstalledRegistry = installedRegistry;
                _lastWriteTime = lastWriteTime;

                _logger.LogInformation("Monitoring installed.json changes.");
                // Watches the whole data folder with no filter. Watcher_Changed picks out the
                // registry file by name.
                var watcher = new FileSystemWatcher();
                watcher.Path = _dataFolder;
                watcher.Changed += Watcher_Changed;
                watcher.EnableRaisingEvents = true;
                _installedRegistryWatcher = watcher;
            }
            catch (Exception ex)
            {
                // On failure no watcher is set. _currentInstalledRegistry keeps whatever was
                // assigned before the failure and may be null.
                _logger.LogError("Set installed.json watcher failed.", ex);
            }
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            var addedApps = new List<IxtelinLocalApp>();
            var removedApps = new List<IxtelinLocalApp>();
            var updatedApps = new List<IxtelinLocalApp>();

            // Only content changes to the registry file are handled. Creates, deletes and renames
            // are ignored.
            if (e.ChangeType == WatcherChangeTypes.Changed && Path.GetFileName(e.FullPath) == Config.InstalledRegistryFileName)
            {
                lock (_lock)
                {
                    var lastWriteTime = new FileInfo(e.FullPath).LastWriteTime;
                    // Equal times mean the file is the one last loaded or saved here, so no reload
                    // and no events follow.
                    if (!_disposed && lastWriteTime != _lastWriteTime)
                    {
                        _logger.LogInformation("The installed.json file was updated, attempt to reload installed registry.");
                        InstalledRegistryRoot newInstalledRegistry;
                        InstalledRegistryRoot currentInstalledRegistry;

                        try
                        {
                            _sharedStatusMutex.WaitOne();

                            newInstalledRegistry = LoadInstalledRegistry(out lastWriteTime);

                            currentInstalledRegistry = _currentInstalledRegistry;
                            // A failed or missing load returns null. The registry and its write time
                            // are then kept, so no app counts as removed and a later change retries.
                            if (newInstalledRegistry == null)
                            {
                                newInstalledRegistry = currentInstalledRegistry;
                                lastWriteTime = _lastWriteTime;
                            }

                            _currentInstalledRegistry = newInstalledRegistry;
                            _lastWriteTime = lastWriteTime;

                        }
                        finally
                        {
                            _sharedStatusMutex.ReleaseMutex();
                        }

                        // The old and new roots are compared by InternalName. Apps only in the new
                        // root are added, apps only in the old root are removed, and apps in both
                        // are updated only when Version differs.
                        var newApps = newInstalledRegistry?.GetLocalApps() ?? new List<IxtelinLocalApp>();
                        var prevApps = currentInstalledRegistry?.GetLocalApps() ?? new List<IxtelinLocalApp>();

                        foreach (var newApp in newApps)
                        {
                            var prevApp = prevApps.Find((x) => x.InternalName == newApp.InternalName);

                            if (prevApp != null)
                            {
                                if (prevApp.Version != newApp.Version)
                                {
                                    updatedApps.Add(newApp);
                                }
                            }
                            else
                            {
                                addedApps.Add(newApp);
                            }
                        }

                        foreach (var oldApp in prevApps)
                        {
                            var newApp = newApps.Find((x) => x.InternalName == oldApp.InternalName);

                            if (newApp == null)
                            {
                                removedApps.Add(oldApp);
                            }
                        }
                    }
                }
            }

            // Events are raised in this order: all added, then all removed, then all updated.
            if (addedApps.Count > 0)
            {
                foreach (var app in addedApps)
                {
                    InstalledAppAdded?.Invoke(this, new InstalledAppAddedArgs(app));
                }
            }

            if (removedApps.Count > 0)
            {
                foreach (var app in removedApps)
                {
                    InstalledAppRemoved?.Invoke(this, new InstalledAppRemovedArgs(app));
                }
            }

            if (updatedApps.Count > 0)
            {
                foreach (var app in updatedApps)
                {
                    InstalledAppUpdated?.Invoke(this, new InstalledAppUpdatedArgs(app));
                }
            }
        }

        private InstalledRegistryRoot LoadInstalledRegistry(out DateTime lastWriteTime)
        {
            // Stays at MinValue when the file is missing or the read fails.
            lastWriteTime = DateTime.MinValue;

            try
            {
                if (!File.Exists(_installedRegistryFilePath))
                {
                    _logger.LogInformation("Load installed registry failed, installed.json is not exists.");
                    return null;
                }

                using (FileStream fs = new FileStream(_installedRegistryFilePath, FileMode.Open, FileAccess.Read))
                {
                    lastWriteTime = new FileInfo(_installedRegistryFilePath).LastWriteTime;

                    var installedRegistry = JsonSerializer.Deserialize<InstalledRegistryRoot>(fs);

                    if (installedRegistry != null)
                    {
                        if (installedRegistry.LocalAppModules != null)
                        {
                            // Iterates over a copy, so entries can be removed from the list during
                            // the loop.
                            foreach (var module in installedRegistry.LocalAppModules.ToArray())
                            {
                                if (!AppScanner.ScanAppModule(module))
                                {
                                    installedRegistry.LocalAppModules.Remove(module);
                                    _logger.LogWarning("Remove the module " + module.ModuleInternalName + " because the scan failed.");
                                }

                                // Every loaded module starts with a fresh progress, so no progress
                                // state from the file carries over.
                                module.InstallProgress = new InstallProgress();
                            }
                        }

                        if (installedRegistry.LocalSlimApps != null)
                        {
                            foreach (var app in installedRegistry.LocalSlimApps.ToArray())
                            {
                                // Modules are checked first, so the app built here contains only
                                // modules that passed their scan.
                                var fullApp = installedRegistry.GetLocalApp(app.InternalName);
                                if (fullApp == null)
                                {
                                    installedRegistry.LocalSlimApps.Remove(app);
                                    _logger.LogWarning("Remove the app " + app.InternalName + " because the get localApp info failed.");
                                }
                                else if (!AppScanner.ScanApp(fullApp))
                                {
                                    installedRegistry.LocalSlimApps.Remove(app);
                                    _logger.LogWarning("Remove the app " + app.InternalName + " because the scan failed.");
                                }
                            }
                        }
                    }
                    return installedRegistry;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Load installed registry failed.", ex);
                return null;
            }
        }

        private void SaveInstalledRegistry(InstalledRegistryRoot dbRoot, out DateTime lastWriteTime)
        {
            try
            {
                // Create truncates an existing file, so the serialized root replaces the whole
                // content.
                using (FileStream fs = new FileStream(_installedRegistryFilePath, FileMode.Create))
                {
                    JsonSerializer.Serialize(fs, dbRoot);
                }
                lastWriteTime = new FileInfo(_installedRegistryFilePath).LastWriteTime;
            }
            catch (Exception ex)
            {
                _logger.LogError("Write installed registry failed.", ex);
                // A write time is still recorded after a failed write, so the out value is always
                // set.
                lastWriteTime = new FileInfo(_installedRegistryFilePath).LastWriteTime;
            }
        }
    }

    /// <summary>
    /// The serialized shape of the registry. Each slim app refers to its modules by name, and each
    /// module is stored once in LocalAppModules.
    /// </summary>
    public class InstalledRegistryRoot
    {
        public List<IxtelinLocalAppSlim> LocalSlimApps { get; set; } = new List<IxtelinLocalAppSlim>();

        public List<IxtelinLocalAppModule> LocalAppModules { get; set; } = new List<IxtelinLocalAppModule>();

        /// <summary>
        /// Joins each slim app with its modules by exact-case name and drops names with no module
        /// entry. For example, an app listing "a" and "b" with only "a" stored gets one module.
        /// Each app comes back ReadyToLaunch with a new progress.
        /// </summary>
        public List<IxtelinLocalApp> GetLocalApps()
        {
            var apps = new List<IxtelinLocalApp>();

            if (LocalSlimApps != null)
            {
                foreach (var slimApp in LocalSlimApps)
                {
                    var modules = new List<IxtelinLocalAppModule>();
                    if (slimApp.Modules != null && LocalAppModules != null)
                    {
                        foreach (var moduleName in slimApp.Modules)
                        {
                            var module = LocalAppModules.Find(x => x.ModuleInternalName == moduleName);

                            if (module != null)
                            {
                                modules.Add(module);
                            }
                        }
                    }

                    apps.Add(new IxtelinLocalApp()
                    {
                        InternalName = slimApp.InternalName,
                        PublicName = slimApp.PublicName,
                        Icon = slimApp.Icon,
                        IconLocalPath = slimApp.IconLocalPath,
                        Modules = modules,
                        LastInstalledTimeStamp = slimApp.LastInstalledTimeStamp,
                        InstallStatus = InstallStatus.ReadyToLaunch,
                        InstallProgress = new InstallProgress()
                    });
                }
            }

            return apps;
        }

        /// <summary>
        /// Like GetLocalApps, but for the first app whose name matches ignoring case. Module names
        /// are also matched ignoring case, so "Core" finds "core". Returns null when no app
        /// matches.
        /// </summary>
        public IxtelinLocalApp GetLocalApp(string name)
        {
            if (LocalSlimApps != null)
            {
                foreach (var slimApp in LocalSlimApps)
                {
                    if (slimApp.InternalName.ToLower() == name.ToLower())
                    {

                        var modules = new List<IxtelinLocalAppModule>();
                        if (slimApp.Modules != null && LocalAppModules != null)
                        {
                            foreach (var moduleName in slimApp.Modules)
                            {
                                var module = LocalAppModules.Find(x => x.ModuleInternalName.ToLower() == moduleName.ToLower());

                                if (module != null)
                                {
                                    modules.Add(module);
                                }
                            }
                        }

                        return new IxtelinLocalApp()
                        {
                            InternalName = slimApp.InternalName,
                            PublicName = slimApp.PublicName,
                            Icon = slimApp.Icon,
                            IconLocalPath = slimApp.IconLocalPath,
                            Modules = modules,
                            LastInstalledTimeStamp = slimApp.LastInstalledTimeStamp,
                            InstallStatus = InstallStatus.ReadyToLaunch,
                            InstallProgress = new InstallProgress()
                        };
                    }
                }
            }

            return null;
        }
    }
}
