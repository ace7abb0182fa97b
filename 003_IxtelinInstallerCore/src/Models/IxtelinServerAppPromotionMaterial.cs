/*
 * Binds one cross-promotion entry from the catalogue JSON: which app it advertises, its rank, and
 * the image URLs, each paired with a local path for the cached copy.
 */
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models
{
    /// <summary>
    /// Cross-promotion of another app, shown as a card and a popup; the lower priority shows
    /// first.
    /// </summary>
    public class IxtelinServerAppPromotionMaterial
    {
        [JsonPropertyName("name")]
        public string AppInternalName { get; set; } = string.Empty;

        /// <summary>
        /// A missing priority reads as 0, so that entry shows ahead of any positive priority.
        /// </summary>
        [JsonPropertyName("priority")]
        public int Priority { get; set; }

        [JsonPropertyName("card_bg_url")]
        public string PromotionCardBgUrl { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the metadata's local paths, these start empty, not null.
        /// </summary>
        public string PromotionCardBgLocalPath { get; set; } = string.Empty;

        [JsonPropertyName("card_logo_url")]
        public string PromotionCardLogoUrl { get; set; } = string.Empty;

        public string PromotionCardLogoLocalPath { get; set; } = string.Empty;

        [JsonPropertyName("popup_image_url")]
        public string PromotionPopupImageUrl { get; set; } = string.Empty;

        public string PromotionPopupImageLocalPath { get; set; } = string.Empty;
    }
}
