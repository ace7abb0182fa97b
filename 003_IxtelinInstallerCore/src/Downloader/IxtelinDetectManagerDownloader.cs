/*
 * Updates the detect manager package. A discovery server supplies the "prod" endpoint, and that
 * endpoint's hash is used to fetch a manifest from the QA, staging or production host. The
 * manifest version is compared with the installed core file, and the package is downloaded into
 * the cache folder only when the manifest is newer. ExtractToTargetPath then unpacks a zip to a
 * destination. An empty string from DownloadAsync means nothing was downloaded. HTTP and manifest
 * failures go up to the caller, while other errors are only logged.
 */
using Microsoft.Extensions.Logging;
using Ixtelin.Analytics;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Core.IxtelinException;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

namespace Ixtelin.Installer.Core.Downloader
{
    internal class IxtelinDetectManagerDownloader
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger logger;
        /// <summary>
        /// Folder that receives downloaded packages; DownloadAsync creates it if it is missing.
        /// </summary>
        private readonly string dmCacheFolder;

        public IxtelinDetectManagerDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string dmCacheFolder)
        {
            this.httpClientFactory = httpClientFactory;
            this.logger = logger;
            this.dmCacheFolder = dmCacheFolder;
        }

        /// <summary>
        /// Returns the downloaded file's path, or an empty string when there is no endpoint, no
        /// manifest URL, the installed version is current, or the download fails. isDMQa takes
        /// precedence over isDMStaging.
        /// </summary>
        public async Task<string> DownloadAsync(string targetFileName, bool isDMQa = false, bool isDMStaging = false)
        {
            var targetPath = Path.Combine(dmCacheFolder, targetFileName);
            try
            {
                if (!Directory.Exists(dmCacheFolder))
                {
                    Directory.CreateDirectory(dmCacheFolder);
                }
                // Called with defaults, so this always asks for the non-beta "prod" endpoint. A
                // missing endpoint arrives as NoDiscoveryRootException, which the general catch
                // below logs before returning an empty string.
                var dmEndpoint = await GetEndpointHashAsync();
                if (dmEndpoint == null)
                {
                    return string.Empty;
                }

                var dmManifest = await GetDetectManagerManifest(dmEndpoint.EndpointHash, isDMQa, isDMStaging);
                if (dmManifest == null || string.IsNullOrEmpty(dmManifest.Url))
                {
                    return string.Empty;
                }

                // check if it's latest detect manager
                if (File.Exists(Config.DetectManagerCoreFile))
                {
                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(Config.DetectManagerCoreFile);
                    if (new Version(dmManifest.Version) <= new Version(info.FileVersion))
                    {
                        logger.LogInformation($"detect manager is latest, no need to udpate");
                        return string.Empty;
                    }
                }

                var isSucceed = await FileDownloader.DownloadAsync(httpClientFactory, logger, dmManifest.Url, targetPath);
                if (isSucceed)
                {
                    return targetPath;
                }
                return string.Empty;
            }
            catch (HttpRequestException ex)
            {
                logger.LogError(ex.ToString());
                // Rethrown so the caller decides how to handle network failures. This includes
                // HTTP errors passed up unchanged from GetEndpointHashAsync.
                throw; // let parent method to handle exception
            }
            catch (FetchManifestException ex)
            {
                logger.LogError(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex.ToString());
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the discovery response's "data" node as an endpoint list. It returns the entry
        /// whose name matches, using an exact, case-sensitive comparison. In beta mode, the beta
        /// tag is both the name to match and part of the URL. An empty list or no match throws
        /// NoDiscoveryRootException, and every exception is logged and rethrown.
        /// </summary>
        private async Task<IxtelinEndpoint?> GetEndpointHashAsync(IxtelinAnalytics? analytics = null, bool isStaging = false, bool isBeta = false, string betaTag = "", string preferredEpName = "prod", CancellationToken cancellationToken = default)
        {
            var epName = preferredEpName;
            try
            {
                string url = string.Empty;

                if (isBeta)
                {
                    var detectManagerBetaTagUrl = string.Format(Config.EndpointBetaTag, betaTag);
                    epName = betaTag;
                    url = string.Format(Config.DetectManagerServerFullUrl, FixServerRoot(Config.DetectManagerDiscoveryServerProduct), detectManagerBetaTagUrl);
                }
                else
                {
                    url = string.Format(Config.DetectManagerServerFullUrl, FixServerRoot(Config.DetectManagerDiscoveryServerProduct), string.Empty);
                }
                logger.LogInformation("Try to get endpoint from: {0} for detect manager", url);
                var body = await httpClientFactory.CreateClient().GetStringAsync(url).ConfigureAwait(false);
                var node = JsonNode.Parse(body);
                var dataNode = node["data"];
                var endpoints = JsonSerializer.Deserialize<IxtelinEndpointList>(dataNode)?.Endpoints;
                if (endpoints == null || endpoints.Count == 0)
                {
                    logger.LogWarning("No endpoint from " + url);
                    throw new NoDiscoveryRootException("DiscoveryServerRoot is null or empty, can't get the endpoint");
                }

                var endpoint = endpoints.FirstOrDefault(x => string.Equals(x.EndpointName, epName));
                if (endpoint == null)
                {
                    logger.LogWarning("No matched endpoint from " + url);
                    throw new NoDiscoveryRootException("DiscoveryServerRoot is null or empty, can't get the endpoint");
                }
                return endpoint;
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex.ToString());
                // The diagnostics report is not awaited, so the rethrow does not wait for it to
                // finish.
                analytics?.SendDiagnosticsReportAsync(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Picks the manifest host for QA, staging or production and formats the manifest URL with
        /// the endpoint hash. Any failure is logged and replaced by a FetchManifestException, so
        /// callers never see the underlying error type.
        /// </summary>
        private async Task<IxtelinDetectManager?> GetDetectManagerManifest(string epHash, bool isDMQa = false, bool isDMStaging = false)
        {
            try
            {
                string url = string.Empty;
                string dmHostRoot = string.Empty;

                if (isDMQa)
                {
                    dmHostRoot = Config.DetectManagerManifestRootQa;
                }
                else if (isDMStaging)
                {
                    dmHostRoot = Config.DetectManagerManifestRootStaging;
                }
                else
                {
                    dmHostRoot = Config.DetectManagerManifestRootProd;
                }
                url = string.Format(Config.DetectManagerManifestUrl, dmHostRoot, epHash);

                if (File.Exists(Config.DetectManagerTestIndicator))
                {
                    // When this file exists, its trimmed contents replace the whole manifest URL.
                    url = File.ReadAllText(Config.DetectManagerTestIndicator).Trim(); // for testing purpose
                }

                logger.LogInformation("Try to get Detect Manager Manifest from: {0}", url);
                var body = await httpClientFactory.CreateClient().GetStringAsync(url).ConfigureAwait(false);
                var version = JsonNode.Parse(body)["version"];
                var downloadUrl = JsonNode.Parse(body)["download_url"];
                var fileName = JsonNode.Parse(body)["file_name"];
                var targetDMUrl = string.Empty;
                // For a manifest with "file_name": "dm.zip", the URL is DetectManagerFileUrl
                // formatted with the host root and "dm.zip". Without a file name, "download_url"
                // is used as is. With neither, the Url is empty, and DownloadAsync returns an
                // empty string.
                if (string.IsNullOrEmpty(fileName?.ToString() ?? string.Empty))
                {
                    targetDMUrl = (downloadUrl?.ToString() ?? string.Empty); // if filename not available, return download url directly
                }
                else
                {
                    targetDMUrl = string.Format(Config.DetectManagerFileUrl, dmHostRoot, fileName);// for fileName
                }

                return new IxtelinDetectManager(version?.ToString() ?? string.Empty, targetDMUrl, fileName?.ToString() ?? string.Empty);
            }
            catch (HttpRequestException ex)
            {
                logger.LogError("Try to get Detect Manager Manifest {0}", ex);
                throw new FetchManifestException();
            }
            catch (Exception ex)
            {
                logger.LogError("Try to get Detect Manager Manifest {0}", ex);
                throw new FetchManifestException();
            }
        }

        /// <summary>
        /// Returns false when the source is missing or extraction throws; the error is logged. With
        /// overwrite off, a file that already exists at the destination makes ExtractToDirectory
        /// throw, so the result is false.
        /// </summary>
        public bool ExtractToTargetPath(string source, string destination, bool overwrite = true)
        {
            try
            {
                if (!File.Exists(source))
                {
                    return false;
                }

                // Disposing the archive also closes the file stream it was given.
                using var zipArchive = new ZipArchive(File.OpenRead(source), ZipArchiveMode.Read);

                if (!overwrite)
                {
                    zipArchive.ExtractToDirectory(destination);
                    return true;
                }

                // Keeps the archive's folders, as the call above does, and replaces existing files.
                zipArchive.ExtractToDirectory(destination, overwriteFiles: true);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError("Extracting " + source + " to " + destination + " with error :" + ex.ToString());
                return false;
            }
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
