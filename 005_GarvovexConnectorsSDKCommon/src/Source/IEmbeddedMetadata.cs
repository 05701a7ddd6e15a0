using System;

namespace Garvovex.Connectors.SDK.Common.Source
{
    /// <summary>
    /// Interface for an object that contains embedded metadata within the connection properties.
    /// </summary>
    public interface IEmbeddedMetadata
    {
        /// <summary>
        /// Event to indicate the completion of reading of the metadata.
        /// </summary>
        event EventHandler<MetadataReadCompleteEventArgs> OnMetadataReadComplete;
    }
}
