using System.Collections.Concurrent;
using System.Text.Json;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;
using Ixtelin.Installer.Hub;
using Microsoft.Extensions.Logging;

namespace Ixtelin.Installer.Core.Bigdata
{
    /// <summary>
    /// Builds and sends big-data events, remembers the events sent (promo impressions are not
    /// shown twice) and keeps the uninstall reason the user gave for each app.
    /// </summary>
    public static class BigDataHelper
    {
        private static readonly ConcurrentDictionary<string, (string Reason, string Description)> UninstallReasonCache = new ConcurrentDictionary<string, (string, string)>();

        /// <summary>
        /// Keyed by category, action, promote method, lower-cased app name and social platform.
        /// </summary>
        public static ConcurrentDictionary<Tuple<string, string, string, string, IxtelinSocialPlatform>, DateTime> SentBigDataCacheDict { get; } = new ConcurrentDictionary<Tuple<string, string, string, string, IxtelinSocialPlatform>, DateTime>();

        /// <summary>
        /// An uninstall event carries the reason cached for its app. A failure is logged, not
        /// thrown.
        /// </summary>
        public static async Task SendBigData(ILogger log, KinesisBigDataClient kinesisBigDataClient, StartupOption startupOptions, IxtelinEventCategory category, IxtelinEventAction action, IxtelinEventPromoteMethod promoteMethod, string appInternalName, IxtelinSocialPlatform socialPlatform = IxtelinSocialPlatform.None, string eventLabel = null, string eventValue = null)
        {
            var appName = appInternalName?.ToLower() ?? string.Empty;
            var record = new Dictionary<string, object>()
            {
                ["category"] = Enum.GetName(category),
                ["action"] = Enum.GetName(action),
                ["promote_method"] = Enum.GetName(promoteMethod),
                ["app"] = appName,
                ["social_platform"] = Enum.GetName(socialPlatform),
                ["startup_app"] = startupOptions?.AppInternalName ?? string.Empty,
                ["culture"] = startupOptions?.Culture ?? string.Empty,
                ["is_uninstall"] = startupOptions?.IsUninstall ?? false,
                ["label"] = eventLabel,
                ["value"] = eventValue,
                ["time"] = DateTime.UtcNow
            };
            if (category == IxtelinEventCategory.Uninstall && UninstallReasonCache.TryGetValue(appName, out var reason))
            {
                record["uninstall_reason"] = reason.Reason;
                record["uninstall_description"] = reason.Description;
            }

            try
            {
                await kinesisBigDataClient.PutRecordAsync(appName, JsonSerializer.SerializeToUtf8Bytes(record)).ConfigureAwait(false);
                SentBigDataCacheDict[Tuple.Create(Enum.GetName(category), Enum.GetName(action), Enum.GetName(promoteMethod), appName, socialPlatform)] = DateTime.UtcNow;
                log?.LogInformation($"Big data sent: {category} {action} {promoteMethod} {appName}");
            }
            catch (Exception ex)
            {
                log?.LogError($"Big data failed: {category} {action} {appName}: {ex}");
            }
        }

        /// <summary>
        /// The app the installer was started for counts as chosen directly, any other as chosen
        /// first from the list.
        /// </summary>
        public static IxtelinEventPromoteMethod GetPromoteMethod(string appInternalName, string startupAppInternalName)
        {
            return string.Equals(appInternalName, startupAppInternalName, StringComparison.OrdinalIgnoreCase)
                ? IxtelinEventPromoteMethod.None
                : IxtelinEventPromoteMethod.FirstSelected;
        }

        public static void SetUninstallReasonCache(string appInternalNameLower, string reason, string description)
        {
            UninstallReasonCache[appInternalNameLower] = (reason, description);
        }

        public static void ResetUninstallReasonCache(string appInternalNameLower)
        {
            UninstallReasonCache.TryRemove(appInternalNameLower, out _);
        }
    }
}
