using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.DataContracts;
using IxroRa.Qvx.QvxLibrary;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Provides interface for connector that provides source data type metadata.
    /// </summary>
    public interface ISourceDataTypeMetadataService
    {
        /// <summary>
        /// Get type metadata information.
        /// </summary>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio</param>
        /// <returns>IEnumerable of MetadataInfo.</returns>
        IEnumerable<MetadataInfo> GetTypeMetadata(IConnectionProperties connectionProperties, EngineCallContext engineCallContext);
    }
}
