/*
 * JSON models for a list of named endpoints, each pairing a name with a hash. The list offers one
 * lookup that returns the hash of the endpoint named "prod".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models
{
    public class IxtelinEndpoint
    {
        public IxtelinEndpoint()
        {
        }

        public IxtelinEndpoint(string name, string hash)
        {
            EndpointName = name;
            EndpointHash = hash;
        }

        [JsonPropertyName("name")]
        public string EndpointName { get; set; } = string.Empty;

        [JsonPropertyName("hash")]
        public string EndpointHash { get; set; } = string.Empty;
    }

    public class IxtelinEndpointList
    {
        /// <summary>
        /// Returns an empty string when the list is null. When no entry is named exactly "prod"
        /// (case-sensitive), Find yields null, so the result is null. With duplicate entries, the
        /// first one's hash wins.
        /// </summary>
        public string GetProdHash()
        {
            if (Endpoints == null) return string.Empty;
            return Endpoints.Find(p => p.EndpointName == "prod")?.EndpointHash;
        }

        [JsonPropertyName("items")]
        public List<IxtelinEndpoint> Endpoints { get; set; } = new List<IxtelinEndpoint>();
    }
}
