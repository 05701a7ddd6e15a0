/*
 * Static entry points that turn a metadata stream into ConnectorMetadata by delegating to
 * ConnectorMetadataReader, optionally passing a base directory for external configuration.
 */
using System.IO;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Factories
{
    public class ConnectorMetadataFactory
    {
        public static ConnectorMetadata Create(Stream metadataStream, string baseDirForExternalConfig)
        {
            return ConnectorMetadataReader.GetConnectorMetadata(metadataStream, baseDirForExternalConfig);
        }

        public static ConnectorMetadata Create(Stream metadataStream)
        {
            return ConnectorMetadataReader.GetConnectorMetadata(metadataStream);
        }
    }
}
