using System;

namespace Ixtelin.Installer.Core.IxtelinException
{
    /// <summary>
    /// A manifest (the app catalogue or the detect manager's) could not be fetched; the cause is
    /// in the log.
    /// </summary>
    public class FetchManifestException : Exception
    {
        public FetchManifestException() : base("Failed to fetch the manifest.")
        {
        }
    }

    /// <summary>
    /// Endpoint discovery failed: no discovery root, no endpoint, or none with the wanted name.
    /// </summary>
    public class NoDiscoveryRootException : Exception
    {
        public NoDiscoveryRootException(string message) : base(message)
        {
        }
    }
}
