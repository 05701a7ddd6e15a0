using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using IxroRa.Qvx.QvxLibrary;
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Commands;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Provides interface for connector that provides source metadata.
    /// </summary>
    public interface ISourceMetadataService
    {
        /// <summary>
        /// Get container (database) information.
        /// </summary>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio</param>
        /// <returns>IEnumerable&lt;string&gt;.</returns>
        IEnumerable<string> GetContainerNames(IConnectionProperties connectionProperties, EngineCallContext engineCallContext);

        /// <summary>
        /// Provides a list of owner names that can be selected based on the passed filtering criteria.
        /// </summary>
        /// <param name="properties">Properties containing current connection information.</param>
        /// <param name="parameters">Parameters containing owner metadata filtering criteria.</param>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio</param>
        /// <returns><see cref="IEnumerable{String}" /></returns>
        IEnumerable<string> GetOwnerNames(IConnectionProperties properties, GetOwnerMetadataParameters parameters, EngineCallContext engineCallContext);

        /// <summary>
        /// Provides a list of table information based on passed filtering criteria.
        /// </summary>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="parameters">Parameters containing table metadata filtering criteria.</param>
        /// <param name="engineCallContext"><see cref="EngineCallContext"/></param>
        /// <returns><see cref="TableInfo" /></returns>
        IEnumerable<TableInfo> GetTables(IConnectionProperties connectionProperties, GetTableMetadataParameters parameters, EngineCallContext engineCallContext);

        /// <summary>
        /// Provides a list of table information based on passed filtering criteria for initial metadata retrieval. Table list may be filtered by first qualifier only depending on metadata service implementation.
        /// </summary>
        /// <remarks>
        /// This method can be implemented to only retrieve partial metadata for table names.  The initial request for table metadata is usually performed by
        /// the client on populating the source dialog.  However, some connector implementations may not include the table names if the first object qualifier(s) are not
        /// also included.  If this is true, then the out bool parameter completeHierarchyLoad will indicate that a call to GetTables needs to be made for the name containers.
        /// </remarks>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="parameters">Parameters containing table metadata filtering criteria.</param>
        /// <param name="completeHierarchyLoad">If false, indicates the GetTables needs to be called for all name containers.</param>
        /// <returns><see cref="TableInfo" /></returns>
        IEnumerable<HierarchicalTableInfo> GetTableHierarchy(IConnectionProperties connectionProperties, GetTableMetadataParameters parameters, out bool completeHierarchyLoad);

        /// <summary>
        /// Provide a list of field information based on the passed filtering criteria.
        /// </summary>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="parameters">Parameters containing field metadata filtering criteria.</param>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio</param>
        /// <returns><see cref="FieldInfo" />.</returns>
        IEnumerable<FieldInfo> GetFields(IConnectionProperties connectionProperties, GetFieldMetadataParameters parameters, EngineCallContext engineCallContext);

        /// <summary>
        /// Get table properties based on the passed filtering criteria.
        /// </summary>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="parameters">Parameters containing table metadata filtering criteria.</param>
        /// <returns><see cref="Property" /></returns>
        IEnumerable<Property> GetGlobalTableProperties(IConnectionProperties connectionProperties, CustomParametersDictionary parameters);

        /// <summary>
        /// Provide a list of data items based on the passed filtering criteria.
        /// </summary>
        /// <param name="context"><see cref="ICommandContext" /> to support a call to the native driver if used</param>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="parameters">Parameters containing the custom filtering parameters to be used to select the data items.</param>
        /// <param name="propertyName">Property name for this collection of data items.</param>
        /// <param name="tableKey">Table key allows for resolving dependancies on an already selected source table.</param>
        /// <remarks>The table key allows the querybuilder to override tables that have overrides to their connection properties.</remarks>
        /// <returns><see cref="ItemsData" /></returns>
        ItemsData GetItemsByProperty(ICommandContext context, IConnectionProperties connectionProperties, CustomParametersDictionary parameters, string propertyName, string tableKey = null);

        /// <summary>
        /// Get the source info metadata.
        /// </summary>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio</param>
        /// <returns><see cref="SourceInfoMetadata" />.</returns>
        SourceInfoMetadata GetSourceInfoMetadata(IConnectionProperties connectionProperties, EngineCallContext engineCallContext);
    }
}
