/*
 * JSON model for an app category, with its code bound to IxtelinAppLocalCategory, a display order
 * and a name.
 */
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models
{
    public class IxtelinServerAppCategory
    {
        [JsonPropertyName("code")]
        public IxtelinAppLocalCategory CategoryCode { get; set; }

        [JsonPropertyName("display_sequence")]
        public int DisplaySequence { get; set; }

        [JsonPropertyName("name")]
        public string CategoryName { get; set; } = string.Empty;
    }
}
