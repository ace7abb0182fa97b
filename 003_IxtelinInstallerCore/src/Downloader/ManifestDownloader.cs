/*
 * Obtains the server manifest of installable apps, trying the web first and a JSON cache file
 * second. A web fetch resolves an endpoint from explicit arguments, then configuration, then the
 * discovery server. It builds the manifest URL from server root, endpoint, OS, CPU, device and
 * locale, merges rating statistics into the apps and writes the result to the cache file. The
 * first successful web result is kept in memory and returned by every later GetManifestAsync call
 * whatever its arguments, so all the Get and TryGet helpers share one manifest per instance.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Ixtelin.Analytics;
using Ixtelin.Installer.Core.Common;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Core.Models.Manifest;
using Ixtelin.Installer.Core.IxtelinException;
using System.Text.Json.Nodes;
using System.Net.Http.Json;

namespace Ixtelin.Installer.Core.Downloader
{
    internal class ManifestDownloader
    {
        private readonly string _cacheFolder;
        private readonly bool isStaging = false;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Set only by a successful GetManifestFromWebAsync; once set, GetManifestAsync returns it
        /// without looking at the offline mode, locale, endpoint or beta arguments.
        /// </summary>
        private IxtelinServerManifestData? _manifestInMemoryCache = null;
        /// <summary>
        /// Last manifest read from the cache file; GetManifestCache reuses it unless asked to
        /// reread for uninstall.
        /// </summary>
        private IxtelinServerManifestData? _manifestInLocalCache = null;
        private readonly IxtelinAppStatDataDownloader _statDataDownloader;
        private InstallerConfiguration epConfig;
        /// <summary>
        /// With isStaging, the staging discovery and manifest roots are written onto the given
        /// epConfig object itself before it is stored, replacing the roots it held.
        /// </summary>
        public ManifestDownloader(InstallerConfiguration epConfig, IHttpClientFactory httpClientFactory, IxtelinAppStatDataDownloader statDataDownloader, string cacheFolder, ILogger logger, bool isStaging = false, string? preferEndpointName = null)
        {
            this.isStaging = isStaging;
            if (this.isStaging)
            {
                this.epConfig = epConfig;
                this.epConfig.DiscoveryServerRoot = Config.DiscoveryServerRootStaging;
                this.epConfig.ManifestServerRoot = Config.ManifestServerRootStaging;
            }
            else
            {
                this.epConfig = epConfig;
            }

            _cacheFolder = cacheFolder;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _statDataDownloader = statDataDownloader;
        }

        public async Task<List<IxtelinServerApp>> GetServerAppsAsync(IxtelinAnalytics? analytics = null, bool isOfflineMode = false, string? epName = null, string? epHash = null, bool isStaging = false, bool isBeta = false, string betaTag = "", string locale = "en-US", CancellationToken cancellationToken = default, bool isUninstall = false)
        {
            // GetManifestAsync returns only non-null manifests or throws, so a null here means the
            // manifest's app list itself was null.
            List<IxtelinServerApp> serverApps = (await GetManifestAsync(analytics, isOfflineMode, epName, epHash, isStaging, isBeta, betaTag, locale, cancellationToken, isUninstall))?.IxtelinServerApps;
            if (serverApps == null)
            {
                throw new ApplicationException("GetManifestAsync return null.");
            }
            return serverApps;
        }

        public async Task<List<IxtelinServerApp>?> TryGetServerAppsAsync(string? epName = null, string? epHash = null, bool isStaging = false, bool isBeta = false, string betaTag = "", string locale = "en-US", CancellationToken cancellationToken = default)
        {
            try
            {
                // Every failure, including the AggregateException from GetManifestAsync, becomes
                // null; analytics is not passed, so discovery errors here are not reported.
                return (await GetManifestAsync(null, false, epName, epHash, isStaging, isBeta, betaTag, locale, cancellationToken))?.IxtelinServerApps;
            }
            catch
            {
                return null;
            }
        }

        public async Task<IxtelinServerApp?> TryGetServerAppAsync(string appName, bool isOfflineMode = false, string? epName = null, string? epHash = null, bool isStaging = false, bool isBeta = false, string betaTag = "", string locale = "en-US", CancellationToken cancellationToken = default)
        {
            try
            {
                var manifest = await GetManifestAsync(null, isOfflineMode, epName, epHash, isStaging, isBeta, betaTag, locale, cancellationToken).ConfigureAwait(false);
                // Names compare after ToLower, so "MyApp" matches "myapp"; the first match wins,
                // and no match gives null.
                return manifest?.IxtelinServerApps?.Find(x => x.AppInternalName.ToLower() == appName.ToLower());
            }
            catch
            {
                return null;
            }
        }

        public async Task<IxtelinServerAppModule?> TryGetServerAppModuleAsync(string moduleName, Version version, bool isBeta = false, string betaTag = "")
        {
            try
            {
                var manifest = await GetManifestAsync(null, false, null, null, false, isBeta, betaTag);
                if (manifest?.IxtelinServerApps != null)
                {
                    // Each app contributes only its first module with the exact name. A module
                    // counts when its version string parses and equals version, so "1.2.0" matches
                    // Version 1.2.0 but "1.2" does not, because a two-part Version differs from a
                    // three-part one.
                    return manifest.IxtelinServerApps
                        .Select(x => x.Modules?.Find(e => e.ModuleInternalName == moduleName))
                        .Where(x => x != null && Version.TryParse(x.ModuleVersion!, out var v) && v == version).FirstOrDefault();
                }
            }
            catch { }
            // Reached on no match, on a null app list, or after any exception swallowed above.
            return null;
        }

        public async Task<IxtelinServerManifestData?> GetManifestAsync(IxtelinAnalytics? analytics = null, bool isOfflineMode = false, string? epName = null, string? epHash = null, bool isStaging = false, bool isBeta = false, string betaTag = "", string locale = "en-US", CancellationToken cancellationToken = default, bool isUninstall = false)
        {
            if (_manifestInMemoryCache != null)
            {
                return _manifestInMemoryCache;
            }

            // Kept so the web error can be reported together with the cache error if both paths
            // fail.
            Exception? httpEx = null;
            if (!isOfflineMode)
            {
                _logger.LogInformation("Try to retrieve the manifest from server.");
                try
                {
                    IxtelinServerManifestData? manifestData = await GetManifestFromWebAsync(analytics, epName, epHash, isStaging, isBeta, betaTag, locale, cancellationToken, isUninstall).ConfigureAwait(false);
                    // A null from the web (non-success status or empty data) or a thrown error
                    // falls through to the local cache.
                    if (manifestData != null)
                    {
                        return manifestData;
                    }
                }
                catch (Exception ex)
                {
                    httpEx = ex;
                    _logger.LogError(ex, "Try to retrieve the manifest from the server failed.");
                }
            }

            _logger.LogInformation("Try to load the manifest from local cache.");

            try
            {
                // The first call may return the memoized local copy; the second runs only when
                // that gave null, and for uninstall it checks the file again. A malformed file
                // throws during deserialization and is handled like a missing cache.
                var manifest = GetManifestCache(false) ?? GetManifestCache(isUninstall);
                // A manifest with no apps counts as no cache, so an empty cached file still ends
                // in the AggregateException.
                if (manifest != null && manifest.IxtelinServerApps != null && manifest.IxtelinServerApps.Count > 0)
                {
                    return manifest;
                }
                else
                {
                    throw new ApplicationException("No manifest cache.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Try to load the manifest from local cache failed.");
                // httpEx is null offline or when the web returned no data; AggregateException
                // refuses a null inner exception, so only set ones go in.
                throw new AggregateException("Both retrieving the manifest from server and loading the manifest from local cache failed.", new[] { httpEx, ex }.Where(e => e != null));
            }
        }

        /// <summary>
        /// Returns null when the server answers with a non-success status or a body without data,
        /// and throws FetchManifestException for any error inside the try; errors from endpoint
        /// resolution above the try propagate unchanged.
        /// </summary>
        public async Task<IxtelinServerManifestData?> GetManifestFromWebAsync(IxtelinAnalytics? analytics = null, string? epName = null, string? epHash = null, bool isStaging = false, bool isBeta = false, string betaTag = "", string locale = "en-US", CancellationToken cancellationToken = default, bool isUninstall = false)
        {
            IxtelinEndpoint endpoint;
            // Explicit epName and epHash are used only as a pair; if either is empty both are
            // ignored, and the configured pair and then the discovery server are tried.
            if (!string.IsNullOrEmpty(epName) && !string.IsNullOrEmpty(epHash))
            {
                endpoint = new IxtelinEndpoint(epName ?? string.Empty, epHash ?? string.Empty);
            }
            else if (!string.IsNullOrEmpty(epConfig.DiscoveryEndpointName) && !string.IsNullOrEmpty(epConfig.DiscoveryEndpointHash))
            {
                endpoint = new IxtelinEndpoint(epConfig.DiscoveryEndpointName, epConfig.DiscoveryEndpointHash);
            }
            else
            {
                endpoint = await GetEndpointHashAsync(analytics, isStaging, isBeta, betaTag).ConfigureAwait(false);
            }
            var deviceInfo = IxtelinLaptopInfoHelper.GetDeviceInfo();
            // The arguments fill Config.ManifestUrl in this order: normalized manifest root,
            // endpoint hash, endpoint name, OS name, OS major version, CPU architecture,
            // manufacturer, model, SKU, locale.
            var manifestUrl = String.Format(Config.ManifestUrl, FixServerRoot(epConfig.ManifestServerRoot), endpoint.EndpointHash,
                endpoint.EndpointName, EnvironmentVar.OSName, EnvironmentVar.OSMajorVersion, EnvironmentVar.CpuArchitecture, deviceInfo.Mfr, deviceInfo.Model, deviceInfo.SKU,
                locale);

            _logger.LogInformation(manifestUrl);

            try
            {
                // Lenient parsing: comments in the JSON are skipped and trailing commas are
                // accepted.
                var options = new JsonSerializerOptions
                {
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                };

                using HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
                var client = _httpClientFactory.CreateClient();
                using var responseMessage = await client.SendAsync(requestMessage);
                // A non-success status is not an exception here; returning null lets
                // GetManifestAsync fall back to the cache file.
                if (responseMessage == null
                    || responseMessage.Content == null
                     || !responseMessage.IsSuccessStatusCode)
                {
                    return null;
                }
                var manifest = await responseMessage.Content.ReadFromJsonAsync<IxtelinServerManifestRoot>(options, cancellationToken).ConfigureAwait(false);
                if (manifest == null || manifest.Data == null)
                {
                    return null;
                }
                IxtelinServerManifestData manifestData = manifest.Data;

                // Stored before ratings are merged, but it is the same object, so the updates from
                // GetStatDataAsync also reach the in-memory copy. If a later step throws, this
                // cache stays set even though the method throws.
                _manifestInMemoryCache = manifest.Data;

                // GetStatDataAsync catches its own errors, so missing ratings never fail the
                // manifest fetch.
                await GetStatDataAsync(manifest);

                var manifestDataCacheFile = GetManifestCacheFilePath();
                if (!Directory.Exists(_cacheFolder))
                {
                    Directory.CreateDirectory(_cacheFolder);
                }
                // Serialized with default options, the same ones GetManifestCache uses to read it
                // back; the merged ratings are saved with the apps.
                File.WriteAllText(manifestDataCacheFile, JsonSerializer.Serialize(manifestData));

                return manifestData;
            }
            catch (Exception ex)
            {
                _logger.LogError("Retrieve empty content from " + manifestUrl);
                _logger.LogError(ex.ToString());
                // Any failure, including JSON errors and a failed cache write, is replaced by
                // FetchManifestException, and the original appears only in the log.
                throw new FetchManifestException();
            }
        }

        /// <summary>
        /// Returns the memoized copy unless isUninstall is set; otherwise it reads and deserializes
        /// the cache file and replaces the memo. A missing file returns null and leaves the memo as
        /// it was, while read or JSON errors propagate.
        /// </summary>
        public IxtelinServerManifestData? GetManifestCache(bool isUninstall = false)
        {
            var manifestDataCacheFile = GetManifestCacheFilePath();
            if (!isUninstall && _manifestInLocalCache != null)
            {
                return _manifestInLocalCache;
            }
            
            if (File.Exists(manifestDataCacheFile))
            {
                using var fileStream = File.OpenRead(manifestDataCacheFile);
                if (fileStream == null)
                    return null;
                _manifestInLocalCache = JsonSerializer.Deserialize<IxtelinServerManifestData>(fileStream);
                return _manifestInLocalCache;
            }
            return null;
        }

        /// <summary>
        /// Copies AppRating and TotalUniqueUsers from the rating entry whose name matches each app,
        /// ignoring case; apps without an entry keep their values. For example, an entry for
        /// "myapp" with rating 4.5 and 120 users sets AppRating 4.5 and AppRatingCount 120 on app
        /// "MyApp". Download or matching errors are logged and swallowed.
        /// </summary>
        public async Task GetStatDataAsync(IxtelinServerManifestRoot manifest)
        {
            try
            {
                _logger.LogInformation("Try to get the Stat data.");
                var statData = await _statDataDownloader.DownloadAsync();
                if (statData?.RatingData != null && statData.RatingData.Count > 0)
                {
                    foreach (var app in manifest.Data.IxtelinServerApps)
                    {
                        var find = statData.RatingData.FirstOrDefault(p => p.IxtelinAppInternalName.ToLower() == app.AppInternalName.ToLower());
                        if (find != null)
                        {
                            app.AppRating = find.AppRating;
                            app.AppRatingCount = find.TotalUniqueUsers;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical("Failed to get the Stat data.");
                _logger.LogCritical(ex.ToString());
            }
        }
        /// <summary>
        /// Asks the discovery server for its endpoint list and picks the endpoint whose name equals
        /// the wanted name: betaTag for beta, otherwise preferredEpName, which the caller here
        /// leaves at "prod". A missing discovery root, an empty list or no match throws
        /// NoDiscoveryRootException, and every error is logged, sent to analytics when given, and
        /// rethrown.
        /// </summary>
        private async Task<IxtelinEndpoint> GetEndpointHashAsync(IxtelinAnalytics? analytics = null, bool isStaging = false, bool isBeta = false, string betaTag = "", string preferredEpName = "prod", CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(epConfig.DiscoveryServerRoot))
            {
                throw new NoDiscoveryRootException("DiscoveryServerRoot is null or empty, can't get the endpoint");
            }

            var epName = preferredEpName;
            try
            {
                var url = String.Empty;
                if (isBeta)
                {
                    // Config.EndpointBetaTag turns the tag into an extra path piece for the
                    // discovery URL; the non-beta URL fills that slot with an empty string.
                    var betaPath = string.Format(Config.EndpointBetaTag, betaTag);
                    epName = betaTag;
                    url = String.Format(Config.EndpointDiscoveryServerFullUrl, FixServerRoot(epConfig.DiscoveryServerRoot), betaPath);
                }
                else
                {
                    url = String.Format(Config.EndpointDiscoveryServerFullUrl, FixServerRoot(epConfig.DiscoveryServerRoot), string.Empty);
                }
                _logger.LogInformation("Try to get endpoint from: {0}", url);

                List<IxtelinEndpoint>? endpoints = null;
                {
                    var httpClient = _httpClientFactory.CreateClient();
                    var respData = await httpClient.GetStringAsync(url).ConfigureAwait(false);
                    var parsed = JsonNode.Parse(respData);
                    var data = JsonSerializer.Deserialize<IxtelinEndpointList>(parsed["data"]);
                    endpoints = data?.Endpoints;
                }
                

                if (endpoints == null || endpoints.Count == 0)
                {
                    _logger.LogWarning("No endpoint from " + url);
                    throw new NoDiscoveryRootException("DiscoveryServerRoot is null or empty, can't get the endpoint");
                }
                foreach (var endpoint in endpoints)
                {
                    _logger.LogDebug(endpoint.EndpointName + ":" + endpoint.EndpointHash);
                }
                // string.Equals compares ordinally and case-sensitively; with duplicate names the
                // first in server order wins.
                var preferredEndpoint = endpoints.FirstOrDefault(x => string.Equals(x.EndpointName, epName));
                if (preferredEndpoint == null)
                {
                    _logger.LogWarning("No matched endpoint from " + url);
                    throw new NoDiscoveryRootException("DiscoveryServerRoot is null or empty, can't get the endpoint");
                }
                return preferredEndpoint;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
                analytics?.SendDiagnosticsReportAsync(ex);
                throw ex;
            }
        }

        private string GetManifestCacheFilePath()
        {
            return Path.Combine(_cacheFolder, Config.ManifestCacheFileName);
        }

        private static string FixServerRoot(string value)
        {
            value = value.Trim().TrimEnd('/');
            if (!value.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                value = "https://" + value;
            }

            return value;
        }
    }
}
