/*
 * Keeps one logo per app as "<appInternalName>.png" in the image cache folder, downloading it
 * through FileDownloader only when that file does not exist. The name ignores the URL, so a
 * changed logo URL still returns the file already on disk. Failures are logged and become an empty
 * string instead of an exception.
 */
using Microsoft.Extensions.Logging;

namespace Ixtelin.Installer.Core.Downloader
{
    internal class IxtelinAppLogoDownloader
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger logger;
        private readonly string imageCacheFolder;

        public IxtelinAppLogoDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string imageCacheFolder)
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

                // Creating the folder first lets FileDownloader write straight to the target path
                // on first use.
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
