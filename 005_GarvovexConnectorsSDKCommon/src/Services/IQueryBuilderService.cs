using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Provides interface to build a data source query.
    /// </summary>
    public interface IQueryBuilderService
    {
        /// <summary>
        /// Build a query to extract data from the supplied source.
        /// </summary>
        /// <param name="sourceInfoMetadata">Source metadata</param>
        /// <param name="tableInfo">Table information.</param>
        /// <param name="selectedFieldsInfo">Selected fields information.</param>
        /// <param name="objectQualifiers">List of object qualifiers for query.</param>
        /// <param name="forQDL">Controls if the query is for the load script or for a QDL</param>
        /// <param name="includeTableLabel">Controls if the query should include the table label</param>
        /// <param name="connectionProperties">Used to evaluate if query building is denied for a connection.</param>
        /// <param name="connectionName">Name of the connection.</param>
        /// <returns>Query string to be executed against the source.</returns>
        string Build(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null, bool forQDL = false, bool includeTableLabel = true, IConnectionProperties connectionProperties = null, string connectionName = null);

        /// <summary>
        /// Build a query for preview to extract data from the supplied source.
        /// </summary>
        /// <param name="sourceInfoMetadata">Source metadata</param>
        /// <param name="tableInfo">Table information.</param>
        /// <param name="selectedFieldsInfo">Selected fields information.</param>
        /// <param name="objectQualifiers">List of object qualifiers for query.</param>
        /// <param name="rowsToLoad">Number of rows the preview should load</param>
        /// <returns>Query string to be executed preview against the source.</returns>
        string BuildForPreview(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null, int rowsToLoad = -1);

        /// <summary>
        /// Build a select statement including object qualifiers.
        /// </summary>
        /// <remarks>This method is used historically to populate the select statement wizard results.</remarks>
        /// <param name="sourceInfoMetadata">Source metadata</param>
        /// <param name="tableInfo">Table information.</param>
        /// <param name="selectedFieldsInfo">Selected fields information.</param>
        /// <param name="objectQualifiers">List of object qualifiers for query.</param>
        /// <returns>Query string of key words used in load scirpt.</returns>
        string BuildLoadScriptSelect(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null);

        /// <summary>
        /// Build a full select including load
        /// </summary>
        /// <param name="generateScriptSelectionInfoList">List of generate script selection info</param>
        /// <param name="queryString">Query to append</param>
        /// <param name="queryBuilderInfoList">List of querybuilderinfo used to used to create fields</param>
        /// <param name="connectionProperties">Set of connection properties to test if include load</param>
        /// <param name="sourceInfoMetadata">Source metadata</param>
        /// <param name="forQDL">whether or not the query is used for a qdl</param>
        /// <returns>well formed load and select statements</returns>
        string BuildWithGeneratedLoad(IConnectionProperties connectionProperties, SourceInfoMetadata sourceInfoMetadata, IEnumerable<GenerateScriptSelectionInfo> generateScriptSelectionInfoList, string queryString, IList<QueryBuilderInfo> queryBuilderInfoList = null, bool forQDL = false);

        /// <summary>
        /// Determines if the include load question should be asked
        /// </summary>
        /// <param name="connectionProperties">connection properties to pass in for overriding</param>
        /// <returns>true if show include load otherwise false</returns>
        bool ShowIncludeLoadStatement(IConnectionProperties connectionProperties);

        /// <summary>
        /// Returns the default value for the include load question
        /// </summary>
        /// <param name="connectionProperties">The connection properties to override with</param>
        /// <returns>default value for includeload</returns>
        bool IncludeLoadStatementDefault(IConnectionProperties connectionProperties);

        /// <summary>
        /// Determines if the table/view name should be used as an alias
        /// </summary>
        /// <param name="connectionProperties">Connection properties to override with</param>
        /// <returns>true if the name should be dumped otherwise false</returns>
        bool UseTableNameAlias(IConnectionProperties connectionProperties);

        /// <summary>
        /// Determines if the query should generate a custom load statement or default
        /// </summary>
        /// <param name="connectionProperties">Connection properties to override with</param>
        /// <returns>true if custom load is generated otherwise false</returns>
        bool GeneratesCustomLoadStatement(IConnectionProperties connectionProperties);

        /// <summary>
        /// Build a select statement for the query descriptor
        /// </summary>
        /// <param name="sourceInfoMetadata">Source metadata</param>
        /// <param name="tableInfo">Table information.</param>
        /// <param name="parameters">get field metadata parameters.</param>
        /// <returns>string representing select statement</returns>
        string BuildQueryDescriptorScript(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, GetFieldMetadataParameters parameters);

        /// <summary>
        /// Allows for the query to override properties set in other places
        /// </summary>
        /// <param name="query">Script to override</param>
        /// <param name="connectionProperties">Connection properties to be overriden</param>
        /// <param name="proeprtiesToOverride">List of properties to override</param>
        /// <returns>Overridden script</returns>
        string OverridePropertiesForScript(string query, IConnectionProperties connectionProperties, IList<Property> proeprtiesToOverride);
    }
}
