using System.Collections.Concurrent;

namespace Ixtelin.Installer.Core.Bigdata
{
    /// <summary>
    /// Internal to public app names: the catalogue fills the first table, the installed registry
    /// the second.
    /// </summary>
    public static class IxtelinAppNamesMapping
    {
        public static ConcurrentDictionary<string, string> InternalToPublicMapping { get; } = new ConcurrentDictionary<string, string>();

        public static ConcurrentDictionary<string, string> InternalToPublicMappingLocal { get; } = new ConcurrentDictionary<string, string>();
    }
}
