/*
 * Maps the catalogue's per-app display JSON, with nested classes for the tag, the selling points
 * and the toast icons. Collections start empty and nested objects start null, so a key missing
 * from the server JSON leaves an empty list or a null object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models
{
    /// <summary>
    /// The display metadata of a catalogue app. The *LocalPath and *Cache properties have no
    /// JsonPropertyName: they hold the cached copies and are saved with manifest.json.
    /// </summary>
    public class IxtelinServerAppMetadata
    {
        [JsonPropertyName("public_name")]
        public string AppPublicName { get; set; } = string.Empty;

        [JsonPropertyName("icon_url")]
        public string AppIconUrl { get; set; } = string.Empty;

        /// <summary>
        /// This has no default, so it stays null until a logo has been cached, while AppIconUrl
        /// starts as an empty string.
        /// </summary>
        public string AppLogoLocalPath { get; set; }

        [JsonPropertyName("toast_icon")]
        public IxtelinServerAppToastIcon AppToastIcon { get; set; }

        [JsonPropertyName("media")]
        public List<IxtelinServerAppMediaMaterial> AppMedia { get; set; } = new List<IxtelinServerAppMediaMaterial>();

        [JsonPropertyName("usp")]
        public List<IxtelinServerAppUSP> AppUSP { get; set; } = new List<IxtelinServerAppUSP>();

        [JsonPropertyName("support_langs")]
        public List<string> AppSupportLangs { get; set; } = new List<string>();

        /// <summary>
        /// The tag arrives as an object holding a code. With no "tag" key this is null, so read
        /// TagCode only after a null check.
        /// </summary>
        [JsonPropertyName("tag")]
        public IxtelinServerAppTag AppTag { get; set; }

        /// <summary>
        /// A missing "display_sequence" reads as 0.
        /// </summary>
        [JsonPropertyName("display_sequence")]
        public int AppDisplaySequence { get; set; }

        [JsonPropertyName("learn_more_link")]
        public string AppLearnMoreLink { get; set; } = string.Empty;

        [JsonPropertyName("promotions")]
        public List<IxtelinServerAppPromotionMaterial> AppPromotions { get; set; } = new List<IxtelinServerAppPromotionMaterial>();
    }

    public class IxtelinServerAppTag
    {
        [JsonPropertyName("code")]
        public IxtelinAppLocalTag TagCode { get; set; }
    }

    public class IxtelinServerAppUSP
    {
        [JsonPropertyName("icon_url")]
        public string USPIconLink { get; set; } = string.Empty;

        public string USPIconLinkCache { get; set; } = string.Empty;

        [JsonPropertyName("tagline")]
        public string USPTagline { get; set; } = string.Empty;
    }

    public class IxtelinServerAppToastIcon
    {
        [JsonPropertyName("default_url")]
        public string DefaultIconUrl { get; set; } = string.Empty;

        /// <summary>
        /// This stays null until the default icon has been cached, and the same holds for
        /// UninstalledIconLocalPath.
        /// </summary>
        public string DefaultIconLocalPath { get; set; }

        [JsonPropertyName("uninstalled_url")]
        public string UninstalledIconUrl { get; set; } = string.Empty;

        public string UninstalledIconLocalPath { get; set; }
    }
}
