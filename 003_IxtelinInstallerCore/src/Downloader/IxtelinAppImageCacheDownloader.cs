/*
 * Maps an image URL to a file in the cache folder named after the app and the URL's last path
 * segment. It downloads through FileDownloader only when that file is not already there. Callers
 * receive the local path, or an empty string for an empty URL or any failure, so exceptions never
 * reach them.
 */
using Microsoft.Extensions.Logging;

namespace Ixtelin.Installer.Core.Downloader
{
    internal class IxtelinAppImageCacheDownloader
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger logger;
        /// <summary>
        /// Not readonly, because SetImageCacheFolder can point later downloads at another folder.
        /// </summary>
        private string imageCacheFolder;

        public void SetImageCacheFolder(string imageCacheFolder)
        {
            this.imageCacheFolder = imageCacheFolder;
        }
        public IxtelinAppImageCacheDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string imageCacheFolder)
        {
            this.httpClientFactory = httpClientFactory;
            this.logger = logger;
            this.imageCacheFolder = imageCacheFolder;
        }

       public async Task<string> DownloadAsync(string url, string appInternalName)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }

            // Everything after the last slash becomes the name, query string included; for url
            // ".../img/banner.png" and app "foo" the cached file is "foo_banner.png".
            var fileName = url.Split('/').Last();
            var targetPath = Path.Combine(imageCacheFolder, appInternalName + "_" + fileName);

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
