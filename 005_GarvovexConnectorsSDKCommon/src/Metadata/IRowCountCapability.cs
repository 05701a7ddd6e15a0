using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Source;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Provides an interface for connectors that can count the rows of a table.
    /// </summary>
    public interface IRowCountCapability
    {
        /// <summary>
        /// Get the row count of the given table.
        /// </summary>
        /// <param name="sourceConnection">The source connection.</param>
        /// <param name="tableInfo">Table information.</param>
        /// <param name="sourceInfoMetadata">Source metadata.</param>
        /// <param name="engineCallContext">EngineCallContext for the current call.</param>
        /// <param name="getFieldMetadataParameters">Field metadata parameters.</param>
        /// <returns>Number of rows.</returns>
        long GetRowCount(ISourceConnection sourceConnection, TableInfo tableInfo, SourceInfoMetadata sourceInfoMetadata, EngineCallContext engineCallContext, GetFieldMetadataParameters getFieldMetadataParameters);
    }
}
