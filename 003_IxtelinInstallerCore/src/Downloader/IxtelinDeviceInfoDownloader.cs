/*
 * Looks up the catalogue entry for a device from the production or staging manifest server, using
 * its numeric ids. It then caches the entry's image in the cache folder. DownloadAsync stores the
 * staging flag in a field that GetDeviceInfoAsync reads, so the flag must be set before that call.
 * Overlapping calls on one instance share that field. Failures are logged and turn into an empty
 * info object inside the class, and into null for the caller.
 */
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core.Models;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtelin.Installer.Core.Downloader
{
    internal class IxtelinDeviceInfoDownloader
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger logger;
        private readonly string cacheFolder; // Cache Folder
        /// <summary>
        /// Set by each DownloadAsync call and read by GetDeviceInfoAsync to choose the server root.
        /// </summary>
        private bool isStaging;

        public IxtelinDeviceInfoDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string cacheFolder)
        {
            this.httpClientFactory = httpClientFactory;
            this.logger = logger;
            this.cacheFolder = cacheFolder;
        }

        /// <summary>
        /// Returns null when the entry has no image URL or an exception escapes. Otherwise it
        /// returns the entry, whose DeviceImageCachePath is empty if caching the image failed.
        /// </summary>
        public async Task<IxtelinDeviceInfo> DownloadAsync(CancellationToken cancellationToken, uint vid, uint pid, uint eid, uint lid, bool isDeviceStaging)
        {
            IxtelinDeviceInfo deviceInfo = new IxtelinDeviceInfo();
            isStaging = isDeviceStaging;

            try
            {
                if (!Directory.Exists(cacheFolder))
                {
                    Directory.CreateDirectory(cacheFolder);
                }

                deviceInfo = await GetDeviceInfoAsync(cancellationToken, pid, eid, lid);

                // GetDeviceInfoAsync reports its failures by returning the object it created
                // itself. An entry with no image URL is treated as a failure here, the same as an
                // exception.
                if (string.IsNullOrEmpty(deviceInfo.DeviceImageUrl))
                {
                    return null;
                }

                return deviceInfo;

            }
            catch (Exception ex)
            {
                logger.LogError(ex.ToString());
                return null;
            }
        }

        private async Task<IxtelinDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken, uint pid, uint eid, uint lid)
        {
            logger.LogInformation($"Try to get device info for {pid},{eid},{lid}");

            var deviceInfo = new IxtelinDeviceInfo();
            try
            {
                Uri deviceInfoFullUrl;

                // Only the server root changes between production and staging; the ids fill the
                // same URL pattern.
                if (!isStaging)
                {
                    deviceInfoFullUrl = new Uri(string.Format(Config.DeviceInfoUrl, Config.ManifestServerRootProduct, pid, eid, lid));
                }
                else
                {
                    deviceInfoFullUrl = new Uri(string.Format(Config.DeviceInfoUrl, Config.ManifestServerRootStaging, pid, eid, lid));
                }

                string cachedDeviceJson = string.Empty;
                if (deviceInfoFullUrl.IsFile)
                {
                    var fileName = Path.GetFileName(deviceInfoFullUrl.LocalPath);
                    cachedDeviceJson = Path.Combine(cacheFolder, fileName);
                }
                else
                {
                    cachedDeviceJson = Path.Combine(cacheFolder, $"deviceInfo_{pid}_{eid}.json");
                }


                // Lets the response include comments and trailing commas without failing the
                // parse.
                var options = new JsonSerializerOptions
                {
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };

                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, deviceInfoFullUrl);
                if (!Directory.Exists(Path.GetDirectoryName(Config.TestDeviceIndicatorFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Config.TestDeviceIndicatorFile));
                }

                // When the test indicator file exists and is not empty, its trimmed contents are
                // sent as the x-rzr-endpoint header on this request.
                if (File.Exists(Config.TestDeviceIndicatorFile))
                {
                    var endpoint = File.ReadAllText(Config.TestDeviceIndicatorFile);

                    if (!string.IsNullOrEmpty(endpoint))
                    {
                        logger.LogInformation("GetDeviceInfoAsync with Header with x-rzr-endpoint: " + endpoint.Trim());
                        httpRequestMessage.Headers.Add("x-rzr-endpoint", endpoint.Trim());//For test
                    }
                }

                try
                {
                    logger.LogInformation($"Try to get device info from {deviceInfoFullUrl}");

                    var response = await httpClientFactory.CreateClient().SendAsync(httpRequestMessage);
                    // A non-success status ends the lookup quietly with the empty info object, not
                    // with an exception.
                    if (response == null || response.Content == null || !response.IsSuccessStatusCode)
                    {
                        logger.LogInformation($"No response from {deviceInfoFullUrl}");
                        return deviceInfo;
                    }

                    // This string read only checks that the body is not empty; the typed parse
                    // below reads the content again.
                    var body = await response.Content.ReadAsStringAsync();
                    if (string.IsNullOrEmpty(body))
                    {
                        logger.LogInformation($"Null response from {deviceInfoFullUrl}");
                        return deviceInfo;
                    }

                    var result = await response.Content.ReadFromJsonAsync<IxtelinDeviceInfoRoot>(options, cancellationToken).ConfigureAwait(false);

                    if (result == null || result.Data == null || result.Data.Items.Count == 0)
                    {
                        logger.LogInformation($"Empty response from {deviceInfoFullUrl}");
                        return deviceInfo;
                    }

                    // Only the first item is used, even when the response lists several.
                    var deviceInfoTemp = result.Data.Items.FirstOrDefault();


                    if (string.IsNullOrEmpty(deviceInfoTemp.DeviceImageUrl))
                    {
                        logger.LogInformation($"Empty DeviceImageUrl from {deviceInfoFullUrl}");
                        return deviceInfo;
                    }

                    // The entry is returned even if caching the image fails; the empty cache path
                    // is only logged.
                    deviceInfoTemp.DeviceImageCachePath = await GetDeviceImageCacheAsync(deviceInfoTemp.DeviceImageUrl, pid, eid, lid);

                    if (string.IsNullOrEmpty(deviceInfoTemp.DeviceImageCachePath))
                    {
                        logger.LogWarning($"Failed to get device info for {pid},{eid},{lid}, DeviceImageUrl is null");
                    }
                    else
                    {
                        logger.LogInformation($"Succeed to get device info for {pid},{eid},{lid}");
                    }


                    return deviceInfoTemp;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex.ToString());
                    // Cancellation only changes the log message; both cases return the empty info
                    // object.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        logger.LogWarning($"No need to get device info for {pid},{eid},{lid}");
                    }
                    else { logger.LogWarning($"Failed to get device info for {pid},{eid},{lid}"); }

                    return deviceInfo;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex.ToString());
            }
            return deviceInfo;
        }

        /// <summary>
        /// A file URI keeps its own file name in the cache folder. Any other URL is saved as
        /// "{pid}_{eid}_{lid}.png", so pid 5, eid 1 and lid 0 give "5_1_0.png". A file already at
        /// that path is returned without downloading again.
        /// </summary>
        private async Task<string> GetDeviceImageCacheAsync(string deviceImageUrl, uint pid, uint eid, uint lid)
        {
            if (string.IsNullOrEmpty(deviceImageUrl))
            {
                logger.LogWarning($"GetDeviceImageCacheAsync for {pid},{eid} {lid} got null deviceImageUrl, skip download");
                return string.Empty;
            }

            // A relative or malformed URL makes this constructor throw. That exception reaches the
            // inner catch in GetDeviceInfoAsync, which returns the empty info object.
            var deviceImageUri = new Uri(deviceImageUrl);
            string targetPath = string.Empty;
            if (deviceImageUri.IsFile)
            {
                targetPath = Path.Combine(cacheFolder, Path.GetFileName(deviceImageUri.LocalPath));
            }
            else
            {
                targetPath = Path.Combine(cacheFolder, $"{pid}_{eid}_{lid}.png");
            }

            if (File.Exists(targetPath))
            {
                logger.LogInformation($"Device image for {pid},{eid} exists, skip download");
                return targetPath;
            }

            var isSucceed = await FileDownloader.DownloadDeviceImageAsync(httpClientFactory, logger, deviceImageUri.ToString(), targetPath);
            if (isSucceed)
            {
                logger.LogInformation($"Succeed to get device image for {pid},{eid}");
                return targetPath;
            }

            return string.Empty;
        }
    }
}
