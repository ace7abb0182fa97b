/*
 * JSON model for a downloadable package, given by its version, download URL and file name. The
 * parameterless constructor leaves all three empty for deserialization, and the three-argument
 * constructor sets all of them at once.
 */
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models
{
    public class IxtelinDetectManager
    {
        public IxtelinDetectManager()
        {

        }
        public IxtelinDetectManager(string version, string url, string fileName)
        {
            Version = version;
            Url = url;
            FileName = fileName;
        }

        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("download_url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("file_name")]
        public string FileName { get; set; } = string.Empty;
    }
}
