/*
 * Downloads a file from a URL into the image cache folder under a caller-chosen name, acting as a
 * download-once cache in which an existing file short-circuits the network. Failures are logged
 * and mapped to an empty string.
 */
using Microsoft.Extensions.Logging;

namespace Ixtelin.Installer.Core.Downloader
{
    internal class IxtelinAppUspDownloader
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger logger;
        private readonly string imageCacheFolder;

        public IxtelinAppUspDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string imageCacheFolder)
        {
            this.httpClientFactory = httpClientFactory;
            this.logger = logger;
            this.imageCacheFolder = imageCacheFolder;
        }
        
        public async Task<string> DownloadAsync(string url, string targetFileName)
        {
            // Path.Combine returns targetFileName unchanged when it is a rooted path, so the cache
            // folder applies only to relative names.
            var targetPath = Path.Combine(imageCacheFolder, targetFileName);
            try
            {
                // Any file already at the path counts as a hit; its size and age are not checked.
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
