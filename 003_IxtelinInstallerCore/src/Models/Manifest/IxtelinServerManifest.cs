using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models.Manifest
{
    /// <summary>
    /// The manifest server's answer: the catalogue in a "data" wrapper.
    /// </summary>
    public class IxtelinServerManifestRoot
    {
        [JsonPropertyName("data")]
        public IxtelinServerManifestData Data { get; set; }
    }

    /// <summary>
    /// The app catalogue for this device, cached as manifest.json.
    /// </summary>
    public class IxtelinServerManifestData
    {
        [JsonPropertyName("items")]
        public List<IxtelinServerApp> IxtelinServerApps { get; set; } = new List<IxtelinServerApp>();
    }
}
