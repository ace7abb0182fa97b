using Microsoft.Extensions.Logging;

namespace Ixtelin.Installer.Core.Downloader
{
    /// <summary>
    /// Fetches one URL to a file. The body goes to a ".download" file beside the target, which
    /// replaces the target only when complete, so a failure leaves no partial file behind.
    /// </summary>
    internal static class FileDownloader
    {
        public static async Task<bool> DownloadAsync(IHttpClientFactory httpClientFactory, ILogger logger, string url, string targetPath)
        {
            var partialPath = targetPath + ".download";
            try
            {
                var client = httpClientFactory.CreateClient();
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning($"Download {url} failed with status {(int)response.StatusCode}");
                    return false;
                }

                using (var fileStream = File.Create(partialPath))
                {
                    await response.Content.CopyToAsync(fileStream).ConfigureAwait(false);
                }
                File.Move(partialPath, targetPath, true);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError($"Download {url} failed: {ex}");
                TryDelete(partialPath);
                return false;
            }
        }

        /// <summary>
        /// Device image URLs may also name a local file, which is copied.
        /// </summary>
        public static async Task<bool> DownloadDeviceImageAsync(IHttpClientFactory httpClientFactory, ILogger logger, string url, string targetPath)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                try
                {
                    File.Copy(uri.LocalPath, targetPath, true);
                    return true;
                }
                catch (Exception ex)
                {
                    logger.LogError($"Copy {url} failed: {ex}");
                    TryDelete(targetPath);
                    return false;
                }
            }
            return await DownloadAsync(httpClientFactory, logger, url, targetPath).ConfigureAwait(false);
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }
    }
}
