/*
 * Device models read from a JSON document shaped as data.items[]. Each IxtelinDeviceInfo maps only
 * its device, edition and layout ids and its two image URLs to JSON names. Its other properties
 * have no name attribute, so they keep their defaults unless the JSON uses their C# names. Each
 * image URL sits beside a matching cache-path property. IxtelinDeviceId is a separate plain holder
 * of raw ids with no JSON mapping.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixtelin.Installer.Core.Models
{
    /// <summary>
    /// Property names are camel-case, and no JSON attribute renames them.
    /// </summary>
    public class IxtelinDeviceId
    {
        public uint productId { get; set; }
        public uint dongleId { get; set; }
        public uint bleId { get; set; }
        public bool isNotChromaDevice { get; set; }
    }

    public class IxtelinDeviceInfoRoot
    {
        [JsonPropertyName("data")]
        public IxtelinDeviceInfoData Data { get; set; } = new IxtelinDeviceInfoData();
    }
    public class IxtelinDeviceInfoData
    {
        [JsonPropertyName("items")]
        public List<IxtelinDeviceInfo> Items { get; set; } = new List<IxtelinDeviceInfo>();
    }

    public class IxtelinDeviceInfo
    {
        public const uint IxtelinVid = 0x1532;
        public const uint BootloaderPid = 0x110D;

        [JsonPropertyName("device_id")]
        public uint Pid { get; set; }

        [JsonPropertyName("edition_id")]
        public uint Eid { get; set; }

        [JsonPropertyName("layout_id")]
        public uint Lid { get; set; }
        /// <summary>
        /// Vid has no JSON name, so each new or deserialized item starts with IxtelinVid until code
        /// sets it.
        /// </summary>
        public uint Vid { get; set; } = IxtelinVid;
        public string DeviceName { get; set; } = string.Empty;
        /// <summary>
        /// Display names are keyed by string, with one entry per key.
        /// </summary>
        public Dictionary<string, string> DeviceDisplayName { get; set; } = new Dictionary<string, string>();
        public string DeviceCategory { get; set; } = string.Empty;
        public string DeviceSubCategory { get; set; } = string.Empty;

        [JsonPropertyName("category_image_url")]
        public string DeviceCategoryImageUrl { get; set; } = string.Empty;
        public string DeviceCategoryCachePath { get; set; } = string.Empty;

        [JsonPropertyName("device_image_url")]
        public string DeviceImageUrl { get; set; } = string.Empty;
        public string DeviceImageCachePath { get; set; } = string.Empty;
        public string DeviceDescription { get; set; } = string.Empty;
    }
}
