/*
 * Holds the installer's constants: file names, local folders built from the Windows root, the
 * shared application data folder and the running executable's folder, and format strings that
 * callers fill to build server request addresses. Static readonly fields are initialized in the
 * order they are declared, so a field that reads another field depends on that field appearing
 * above it. Every path here is computed once, the first time any member of the class is used.
 */
using System;
using System.IO;
using System.Reflection;

namespace Ixtelin.Installer.Core
{
    static class Config
    {
        public const string ManifestCacheFileName = "manifest.json";
        public const string InstalledRegistryFileName = "installed.json";
        public const string ChromaInternalName = "chroma";

        /// <summary>
        /// If the SystemRoot variable is not set, this is null, and the Path.Combine on the next
        /// line throws while the class is being initialized.
        /// </summary>
        public static readonly string windir = Environment.GetEnvironmentVariable("SystemRoot");
        public static readonly string LwiRunningPath = Path.Combine(windir, "installer", "Ixtelin", "installer2");
        /// <summary>
        /// Uses the entry assembly, not this library, so the folder is that of the executable
        /// hosting the installer.
        /// </summary>
        public static readonly string LwiRunningAppPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// The fixed Windows installer folder. AppEndpointConfigFile below holds the same file name
        /// next to the running app.
        /// </summary>
        public static readonly string EndpointConfigFile = Path.Combine(LwiRunningPath, "InstallerConfiguration.xml");
        public static readonly string AppEndpointConfigFile = Path.Combine(LwiRunningAppPath, "InstallerConfiguration.xml");

        /// <summary>
        /// Must stay above rootPathForIxtelinLWI. If the order were swapped, that field would read
        /// null here and Path.Combine would throw.
        /// </summary>
        private static readonly string rootPathForIxtelin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin");
        private static readonly string rootPathForIxtelinLWI = Path.Combine(rootPathForIxtelin, "Installer2");

        public static readonly string LwiTempPath = Path.Combine(rootPathForIxtelinLWI, "Temp");

        public static readonly string EndpointDiscoveryServerRootProduct = "https://discovery3.vendorapi.example/";
        /// <summary>
        /// {0} takes a server root and {1} a suffix placed right after "endpoints", which fits a
        /// query such as a formatted EndpointBetaTag.
        /// </summary>
        public static readonly string EndpointDiscoveryServerFullUrl = "{0}/api/v1/endpoints{1}";

        public static readonly string ManifestServerRootProduct = "https://manifest3.vendorapi.example";
        public static readonly string ManifestServerRootStaging = "https://manifest3-staging.vendorapi.example";
        public static readonly string DiscoveryServerRootStaging = "https://discovery3-staging.vendorapi.example/";
        public static readonly string EndpointBetaTag = "?tag={0}";
        public static readonly string DefaultEndpointName = "prod";

        public static readonly string DetectManagerDiscoveryServerProduct = "https://discovery3.vendorapi.example/";
        public static readonly string DetectManagerServerFullUrl = "{0}/api/v1/endpoints{1}";
        public static readonly string DetectManagerManifestRootProd = "https://manifest-assets.vendorassets.example/lwi/";
        public static readonly string DetectManagerManifestRootQa = "https://manifest-assets.vendorassets.example/lwi/qa/";
        public static readonly string DetectManagerManifestRootStaging = "https://manifest-assets-staging.vendorassets.example/lwi/";
        /// <summary>
        /// Each manifest root above ends in a slash, so {0} is joined to the file name with no
        /// separator added.
        /// </summary>
        public static readonly string DetectManagerManifestUrl = "{0}manifest.json";
        /// <summary>
        /// {0} is a manifest root and {1} a file name such as DetectManagerFileName.
        /// </summary>
        public static readonly string DetectManagerFileUrl = "{0}{1}";
        public static readonly string DetectManagerFileName = "latestDM.zip";
        /// <summary>
        /// Same entry-assembly folder as LwiRunningAppPath, computed again here.
        /// </summary>
        public static readonly string DetectManagerCoreFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "rzS3detmgr.dll");
        public static readonly string DetectManagerTestIndicator = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "testdmurl.txt");

        /// <summary>
        /// Needs four arguments in order: server root, device segment, then the eid and lid query
        /// values.
        /// </summary>
        public static readonly string DeviceInfoUrl = "{0}/api/v1/devices/{1}/info?eid={2}&lid={3}";
        public static readonly string TestDeviceIndicatorFile = @"C:\Program Files\Ixtelin\IxtelinAppEngine\endpoint.txt";
        /// <summary>
        /// Needs ten arguments, {0} through {9}, in this order. string.Format throws
        /// FormatException if fewer are passed.
        /// </summary>
        public static readonly string ManifestUrl = "{0}/api/v1/releases/{1}/tags/{2}/products?os={3}&osver={4}&arch={5}&mfr={6}&model={7}&sku={8}&l={9}";

        public static readonly string IxtelinAppStatUrl = "https://bespoke-analytics.vendorapi.example/api/v1/lwi/app-rating-statistics";
        public static readonly string IxtelinAppInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Ixtelin");
    }
}
