using System.IO;
using System.Xml.Serialization;

namespace Ixtelin.Installer.Core.Models
{
    /// <summary>
    /// The installer's endpoint configuration, read from InstallerConfiguration.xml. A missing
    /// file or element keeps the product roots of Config.
    /// </summary>
    [XmlRoot("InstallerConfiguration")]
    public class InstallerConfiguration
    {
        public string DiscoveryServerRoot { get; set; } = Config.EndpointDiscoveryServerRootProduct;

        public string ManifestServerRoot { get; set; } = Config.ManifestServerRootProduct;

        public string DiscoveryEndpointName { get; set; } = string.Empty;

        public string DiscoveryEndpointHash { get; set; } = string.Empty;

        /// <summary>
        /// The big-data Kinesis stream; unset, no event is sent.
        /// </summary>
        public string BigDataStreamName { get; set; } = string.Empty;

        public string BigDataRegion { get; set; } = string.Empty;

        public string BigDataAccessKey { get; set; } = string.Empty;

        public string BigDataSecretKey { get; set; } = string.Empty;

        /// <summary>
        /// Optional: a Kinesis endpoint other than the region's.
        /// </summary>
        public string BigDataServiceUrl { get; set; } = string.Empty;

        /// <summary>
        /// Reads the installer folder's file, else the one beside the app.
        /// </summary>
        public static InstallerConfiguration Load()
        {
            return Load(Config.EndpointConfigFile, Config.AppEndpointConfigFile);
        }

        /// <summary>
        /// The first of the files that exists and reads wins; with none, the product roots.
        /// </summary>
        internal static InstallerConfiguration Load(params string[] files)
        {
            var serializer = new XmlSerializer(typeof(InstallerConfiguration));
            foreach (var file in files)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        using var stream = File.OpenRead(file);
                        return (InstallerConfiguration)serializer.Deserialize(stream);
                    }
                }
                catch (System.Exception)
                {
                    // An unreadable file is passed over for the next one.
                }
            }
            return new InstallerConfiguration();
        }
    }
}
