/*
 * Each call takes a fresh client from the factory and uses System.Net.Http.Json to read the
 * response as IxtelinAppStatData; ManifestDownloader merges the result into manifest apps.
 */
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core.Models;
using System.Net.Http.Json;

namespace Ixtelin.Installer.Core.Downloader
{
    /// <summary>
    /// Downloads the app rating statistics from the fixed Config.IxtelinAppStatUrl.
    /// </summary>
    public class IxtelinAppStatDataDownloader
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger log;

        public IxtelinAppStatDataDownloader(IHttpClientFactory httpClientFactory, ILogger log)
        {
            this.httpClientFactory = httpClientFactory;
            this.log = log;
        }

        public async Task<IxtelinAppStatData> DownloadAsync()
        {
            try
            {
                var client = httpClientFactory.CreateClient();
                // A JSON body of null becomes an empty IxtelinAppStatData, so this method never
                // returns null.
                return await client.GetFromJsonAsync<IxtelinAppStatData>(Config.IxtelinAppStatUrl) ?? new IxtelinAppStatData();
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
                // Errors are logged and rethrown, leaving the caller to decide whether missing
                // ratings matter.
                throw;
            }
        }
    }
}
