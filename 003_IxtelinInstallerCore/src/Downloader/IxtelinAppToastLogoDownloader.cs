/*
 * Fetches an app's toast logo into the image cache folder as "<appInternalName>.png" and returns
 * its local path. An existing file at that path is returned as is, with no network call. A failed
 * download or any thrown error is logged and yields an empty string, so callers test for emptiness
 * rather than catch.
 */
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core.Common;

namespace Ixtelin.Installer.Core.Downloader
{
    internal class IxtelinAppToastLogoDownloader
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger logger;
        private readonly string imageCacheFolder;

        public IxtelinAppToastLogoDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string imageCacheFolder)
        {
            this.httpClientFactory = httpClientFactory;
            this.logger = logger;
            this.imageCacheFolder = imageCacheFolder;
        }

        public async Task<string> DownloadAsync(string url, string appInternalName)
        {
            var targetPath = Path.Combine(imageCacheFolder, appInternalName + ".png");
            try
            {
                if (File.Exists(targetPath))
                {
                    return targetPath;
                }

                if (!Directory.Exists(imageCacheFolder))
                {
                    Directory.CreateDirectory(imageCacheFolder);
                }

                // FileDownloader reports success as a bool; false means nothing usable was
                // written, so the empty string marks failure here too.
                if (await FileDownloader.DownloadAsync(httpClientFactory, logger, url, targetPath))
                {
                    return targetPath;
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                logger.LogError(e.ToString());
                return string.Empty;
            }
        }
    }
}
