using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.Factories
{
    /// <summary>
    /// Interface for connector source reader factories.
    /// </summary>
    public interface IConnectorSourceDataReaderFactory
    {
        /// <summary>
        /// Create the connector source reader given the specified parameters.
        /// </summary>
        /// <param name="sourceConnection">The source connection.</param>
        /// <param name="sourceQueryDescriptor">Query descriptor for the read.</param>
        /// <param name="selectProperties">List of properties to use for the select data read.</param>
        /// <returns></returns>
        IConnectorSourceDataReader Create(ISourceConnection sourceConnection, SourceQueryDescriptor sourceQueryDescriptor, IEnumerable<Property> selectProperties = null);

        /// <summary>
        /// Create a default query descriptor from the given parameters.  Used if the connector dll does not provide a query descriptor builder.
        /// </summary>
        /// <param name="commandContext">The command context</param>
        /// <param name="tableInfo">The table info metadata.</param>
        /// <param name="sourceInfoMetadata">The source info metadata.</param>
        /// <param name="parameters">The get field metadata parameters to use.</param>
        /// <returns>SourceQueryDescriptor</returns>
        SourceQueryDescriptor GetDefaultQueryDescriptor(ICommandContext commandContext, TableInfo tableInfo, SourceInfoMetadata sourceInfoMetadata, GetFieldMetadataParameters parameters);
    }
}
