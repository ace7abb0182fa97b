/*
 * Catalogue entry for an app as the server sends it in JSON, with its modules and metadata.
 * Rating, counts, release date and the linked local app are marked JsonIgnore, so they are not
 * read from JSON and must be set in code. CreateLocalApp turns the entry into an IxtelinLocalApp,
 * converting each module and choosing icon paths from the metadata with fallbacks to the icon URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models
{

    public class IxtelinServerApp
    {
        [JsonPropertyName("endpoint")]
        public string AppEndpoint { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string AppInternalName { get; set; } = string.Empty;

        [JsonPropertyName("version")]
        public string AppVersion { get; set; } = string.Empty;

        [JsonPropertyName("code")]
        public string AppServiceCode { get; set; } = string.Empty;

        [JsonIgnore]
        public double AppRating { get; set; }

        [JsonIgnore]
        public long AppRatingCount { get; set; }

        [JsonIgnore]
        public long AppInstallCount { get; set; }

        [JsonPropertyName("metadata")]
        public IxtelinServerAppMetadata Metadata { get; set; } = new IxtelinServerAppMetadata();

        [JsonPropertyName("display_version")]
        public string AppDisplayVersion { get; set; } = string.Empty;

        [JsonIgnore]
        public string AppVersionReleaseDate { get; set; } = string.Empty;

        [JsonPropertyName("modules")]
        public List<IxtelinServerAppModule> Modules { get; set; } = new List<IxtelinServerAppModule>();

        /// <summary>
        /// Sums module install sizes and expects Modules to be non-null.
        /// </summary>
        [JsonIgnore]
        public long AppTotalSize => Modules.Sum(p => p.InstallFileSize);

        [JsonIgnore]
        public IxtelinLocalApp LocalApp { get; set; }

        /// <summary>
        /// Returns the first module flagged InstallIsPrimary, or null if none is flagged.
        /// </summary>
        public IxtelinServerAppModule GetPrimaryModule()
        {
            return Modules.Find(p => p.InstallIsPrimary);
        }

        public Version GetVersion()
        {
            if (Version.TryParse(AppVersion, out var v))
                return v;
            return null;
        }

        public IxtelinLocalApp CreateLocalApp()
        {
            if (Metadata == null)
                return null;
            Uri logoPath = null;
            if (!string.IsNullOrEmpty(Metadata.AppIconUrl))
                Uri.TryCreate(Metadata.AppIconUrl, UriKind.RelativeOrAbsolute, out logoPath);
            // Only an absolute URI has a local path.
            var logoLocalPath = logoPath?.IsAbsoluteUri == true ? logoPath.LocalPath : null;

            return new IxtelinLocalApp()
            {
                InternalName = AppInternalName,
                PublicName = Metadata.AppPublicName,
                Icon = logoPath,
                IconLocalPath = Metadata.AppLogoLocalPath ?? logoLocalPath ?? string.Empty,
                DefaultToastIconLocalPath = Metadata.AppToastIcon?.DefaultIconLocalPath ?? logoLocalPath,
                UninstallToastIconLocalPath = Metadata.AppToastIcon?.UninstalledIconLocalPath ?? logoLocalPath,
                Modules = Modules?.Select(x => x.CreateLocalAppModule())?.ToList() ?? new List<IxtelinLocalAppModule>(),
                InstallProgress = new InstallProgress()
            };
        }


        public override string ToString()
        {
            return this.AppInternalName + ":" + this.AppVersion;
        }
    }



    /// <summary>
    /// One media item, with AppMediaLocalPath not mapped to any JSON name.
    /// </summary>
    public class IxtelinServerAppMediaMaterial
    {
        [JsonPropertyName("display_sequence")]
        public int MediaDisplaySequence { get; set; }

        [JsonPropertyName("url")]
        public string MediaUrl { get; set; } = string.Empty;

        public string AppMediaLocalPath { get; set; } = string.Empty;
    }
}
