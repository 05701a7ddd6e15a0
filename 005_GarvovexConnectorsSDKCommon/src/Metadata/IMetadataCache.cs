using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Provides an interface for a metadata cache
    /// </summary>
    public interface IMetadataCache
    {
        /// <summary>
        /// Cache service object.
        /// </summary>
        TableInfoCacheService CacheService { get; set; }
    }
}
