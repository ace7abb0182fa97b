/*
 * JSON models for an app statistics response. IxtelinAppStatData holds a status, a message and a
 * list of IxtelinAppRatingData entries, each giving a unique-user count, an average rating and the
 * app name as the statistics service reports it. IxtelinAppInternalName turns that reported name
 * into the installer's internal app name again on each read.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models
{

    public class IxtelinAppRatingData
    {
        [JsonPropertyName("total_unique_users")]
        public long TotalUniqueUsers { get; set; }

        [JsonPropertyName("avg_rating")]
        public double AppRating { get; set; }

        [JsonPropertyName("software")]
        public string IxtelinAppStatName { get; set; } = string.Empty;

        public string IxtelinAppInternalName => StatNameToInternalName(IxtelinAppStatName);

        /// <summary>
        /// Four reported names are renamed and any other name is returned unchanged. For example,
        /// "cortexpc" gives "gamebooster2", while "foo" gives "foo". A null name reaches the
        /// default case and comes back as null.
        /// </summary>
        public string StatNameToInternalName(string statName)
        {
            string internalName;
            switch (statName)
            {
                case "anne":
                    internalName = "anne";
                    break;
                case "cortexpc":
                    internalName = "gamebooster2";
                    break;
                case "axon":
                    internalName = "sequoia";
                    break;
                case "synapse":
                    internalName = "emily3";
                    break;
                default:
                    internalName = statName;
                    break;
            }
            return internalName;
        }
    }

    public class IxtelinAppStatData
    {
        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("ratings")]
        public List<IxtelinAppRatingData> RatingData { get; set; } = new List<IxtelinAppRatingData>();

    }

}
