/*
 * Serves a preview request: it opens a source connection, resolves the table's metadata from the
 * session cache or rebuilds it, then reads up to 50 rows and a row count. Depending on the
 * connector's select prerequisite, the database and owner parameters are cleared or custom select
 * properties are applied before the table lookup. When caching is on and either fields are missing
 * or select properties were sent, "getTables" is re-run through CommandUtils.UpdateTableInfo to
 * refresh the table. Property validation failures are returned in the response rather than thrown,
 * and a row count capability serves as a fallback when the preview gives no total.
 */
namespace Garvovex.Connectors.SDK.Common.Commands
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Collections.Generic;

    using Garvovex.Connectors.SDK.Common.Factories;
    using Garvovex.Connectors.SDK.Common.Services;
    using Garvovex.Connectors.SDK.Common.Exceptions;
    using Garvovex.Connectors.SDK.Common.DataContracts;
    using Garvovex.Connectors.SDK.Common.Source;
    using Garvovex.Connectors.SDK.Common.Metadata;
    using Garvovex.Connectors.SDK.Common.Logging;
    using Garvovex.Connectors.SDK.Common.Properties;
    using Garvovex.Connectors.SDK.Common.JSON;

    /// <summary>
    /// This command examines the specified connections by using its connection string. It calls the connection string and returns
    /// a sample of the data that it loads. This command executes when the Garvovex connection dialog is accessed and if the
    /// GetFieldMetadataCommmand failed to execute.
    /// </summary>
    /// <example>The following is an example usage of this command.
    /// <code LineNumbers="true" lang="mvc-json" title="Command.json request structure">
    /// HTTP request
    /// https://localhost:5555/data/postcommand
    /// Request parameters 
    /// {
    ///   "capability": "getPreview",
    ///   "userName": "{userName}",
    ///   "parameters": {
    ///      "connectionstring": "{connectionstring}",
    ///      "database":"{database}",
    ///      "table":"{table}"
    ///   }
    /// }
    /// <code LineNumbers="true" lang="json" title="Response payload">
    /// </code>
    /// </example>
    // Note. Garvovex Sense calls this PreviewConnection command to retrieve a sample set of data from the table.
    // "getPreview"
    // POST /data/command
    public class GetPreviewCommand : IConnectorCommand
    {
        /// <summary>
        /// Collaborators are supplied once through the constructor and shared by every Execute
        /// call.
        /// </summary>
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory = null;
        private readonly ISourceConnectionFactory sourceConnectionFactory = null;
        private readonly IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory = null;
        private readonly ISourceMetadataService sourceMetadataService = null;
        public readonly IConnectorMetadataService connectorMetadataService = null;
        private readonly ICommandFactory commandFactory = null;

        /// <summary>
        /// Unlike the other dependencies it has a public setter, so it can be replaced after
        /// construction; Execute reads it on each call.
        /// </summary>
        public TableInfoCacheService TableInfoCacheService { get; set; }


        public GetPreviewCommand(IConnectionPropertiesFactory connectionPropertiesFactory, ISourceConnectionFactory sourceConnectionFactory, IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory,
                                 ISourceMetadataService sourceMetadataService, IConnectorMetadataService connectorMetadataService, ICommandFactory commandFactory, TableInfoCacheService tableInfoCacheService)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceConnectionFactory = sourceConnectionFactory;
            this.connectorSourceDataReaderFactory = connectorSourceDataReaderFactory;
            this.sourceMetadataService = sourceMetadataService;
            this.connectorMetadataService = connectorMetadataService;
            this.TableInfoCacheService = tableInfoCacheService;
            this.commandFactory = commandFactory;
        }

        /// <summary>
        /// requestParameters must be a GetPreviewCommandParameters, since the cast uses 'as'. The
        /// source connection is disposed when the method returns, including when an exception
        /// propagates.
        /// </summary>
        public DataContractResponse Execute(ICommandContext commandContext,  ICommandRequestParameters requestParameters)
        {
            GetPreviewCommandParameters parameters = requestParameters as GetPreviewCommandParameters;
            List<PreviewDataRow> previewDataRows = new List<PreviewDataRow>();

            var connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);

            using (var sourceConnection = this.sourceConnectionFactory.Create(connectionProperties))
            {
                var sourceInfoMetadata = this.sourceMetadataService.GetSourceInfoMetadata(connectionProperties, commandContext.EngineCallContext);
                // The 50-row limit matches the PreviewData(50) call below. The same metadata
                // object is passed to the query descriptor and to the row count call.
                sourceInfoMetadata.CustomData.Add("_RowsLimit_", 50.ToString());

                SelectPrerequisiteType selectPrerequisiteType;
                // The prerequisite type decides which qualifiers apply. None clears both database
                // and owner, Owner clears only database, Database clears only owner, and Custom
                // keeps both but fills the required select properties from the request JSON.
                var requiredSelectProperties = this.connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out selectPrerequisiteType);
                if (selectPrerequisiteType == SelectPrerequisiteType.None || selectPrerequisiteType == SelectPrerequisiteType.Owner)
                {
                    // The key is set to null rather than removed, so ContainsKey stays true; the
                    // qualifier checks below skip null values.
                    parameters.ParametersDictionary["database"] = null;  
                }

                if (selectPrerequisiteType == SelectPrerequisiteType.None || selectPrerequisiteType == SelectPrerequisiteType.Database)
                {
                    parameters.ParametersDictionary["owner"] = null; 
                }

                if (selectPrerequisiteType == SelectPrerequisiteType.Custom && parameters.ParametersDictionary.ContainsKey("selectProperties"))
                {
                    CommandUtils.ApplyNameValuePairListToProperties(requiredSelectProperties, parameters.ParametersDictionary["selectProperties"].ToString());
                }

                // Built after the clearing above, so cleared qualifiers do not reach the field
                // metadata parameters.
                var fieldMetadataParameters = GetFieldMetadataParameters.Create(parameters.ParametersDictionary, null);
                var tableInfoCache = this.TableInfoCacheService.GetCache(commandContext.SessionId);
                TableInfo tableInfo = null;

                // On a hit the cached TableInfo is used as is. On a miss, or with caching off,
                // tableInfo stays null and is rebuilt below.
                if (this.TableInfoCacheService.CachingEnabled)
                {
                    // Determine if this table info is in the cache.
                    tableInfo = CommandUtils.GetTableInfoFromCache(tableInfoCache, fieldMetadataParameters.TableKey, fieldMetadataParameters.TableName, fieldMetadataParameters.TableQualifiers, parameters.ParametersDictionary, selectPrerequisiteType, requiredSelectProperties);
                }

                if (tableInfo == null)
                {
                    // Unlike the cache lookup, which uses database and owner only when custom
                    // qualifiers are absent, here database, owner and then custom qualifiers are
                    // all appended in that order.
                    List<string> tableQualifiers = new List<string>();
                    if (parameters.ParametersDictionary.ContainsKey("database"))
                    {
                        if (!string.IsNullOrEmpty(parameters.ParametersDictionary["database"]?.ToString()))
                        {
                            tableQualifiers.Add(parameters.ParametersDictionary["database"].ToString());
                        }
                    }

                    if (parameters.ParametersDictionary.ContainsKey("owner"))
                    {
                        if (!string.IsNullOrEmpty(parameters.ParametersDictionary["owner"]?.ToString()))
                        {
                            tableQualifiers.Add(parameters.ParametersDictionary["owner"].ToString());
                        }
                    }

                    if (selectPrerequisiteType == SelectPrerequisiteType.Custom)
                    {
                        tableQualifiers.AddRange(CommandUtils.GetTableQualifiersFromSelectProperties(requiredSelectProperties));
                    }

                    tableInfo = new TableInfo(fieldMetadataParameters.TableName, tableQualifiers);
                }

                if (this.TableInfoCacheService.CachingEnabled)
                {
                    // A refresh is considered when fields are missing or any select properties
                    // were sent.
                    if (!tableInfo.HasFieldsPopulated || (parameters.ParametersDictionary.ContainsKey("selectProperties") && parameters.ParametersDictionary["selectProperties"] != null))
                    {
                        // If select props were passed, we need to see if the props that impact fields have changed. If so the cached values
                        // for fields/metadata will be cleared, prior to calling GetTableMetadata on the service owner to repopulate.
                        List<Property> updatedSelectProperties = parameters.ParametersDictionary.ContainsKey("selectProperties") ? parameters.ParametersDictionary["selectProperties"]?.ToString().ParseJson<List<Property>>() : null;
                        Dictionary<string, string> changedProperties;
                        // changedProperties carries every select property and sub-property, not
                        // only the changed ones, and UpdateTableInfo merges them into the
                        // getTables request. With no select properties it is empty, and only
                        // missing fields trigger the call.
                        if (CommandUtils.HasSelectPropertiesChanged(tableInfo, updatedSelectProperties, "InfluencesFields", out changedProperties) || !tableInfo.HasFieldsPopulated)
                        {
                            string[] commandParameters = new[] { fieldMetadataParameters.ContainerName, fieldMetadataParameters.OwnerName, "{}", fieldMetadataParameters.TableKey, string.Empty };
                            var getTablesCommand = this.commandFactory.Get("getTables");
                            // Call GetTables to repopulate table fields/properties and cache the updated table info
                            GetTablesCommandParameters getTablesCommandParameters = getTablesCommand.ParametersFactory.Create(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString, commandParameters) as GetTablesCommandParameters;
                            // The populateFields flag is evaluated on the old tableInfo before
                            // reassignment, so fields are fetched only when they were missing.
                            tableInfo = CommandUtils.UpdateTableInfo(commandContext, getTablesCommand, fieldMetadataParameters, getTablesCommandParameters, changedProperties, tableInfoCache, this.TableInfoCacheService, sourceMetadataService, connectionProperties, !tableInfo.HasFieldsPopulated);
                        }
                    }
                }

                NameValuePair[] propertyValidationErrorsMap = null;
                string message = null;

                string detailMessage = null;
                // Overwrites LoadProperties on tableInfo before the default query descriptor is
                // built from it.
                if (parameters.ParametersDictionary.ContainsKey("tableLoadProperties") && parameters.ParametersDictionary["tableLoadProperties"] != null)
                {
                    tableInfo.LoadProperties = parameters.ParametersDictionary["tableLoadProperties"].ToString().ParseJson<Common.DataContracts.TableLoadProperties>();
                }

                // -1 means the row count is unknown. It stays -1 when the table has no fields;
                // when the preview gives no count or fails validation, a connector with the row
                // count capability counts the rows.
                long rowCount = -1L;
                // Without fields no query is built, and the response carries a localized message,
                // no rows and a row count of -1.
                if (tableInfo.Fields.Any())
                {
                    var query = connectorSourceDataReaderFactory.GetDefaultQueryDescriptor(commandContext, tableInfo, sourceInfoMetadata, fieldMetadataParameters);
                    // For Custom prerequisites, the reader receives the required select properties
                    // already updated from the request.
                    var sourceDataReader = this.connectorSourceDataReaderFactory.Create(sourceConnection, query, requiredSelectProperties);

                    try
                    {
                        // Retrieve preview data and row count.
                        PreviewDataResult previewDataResult = sourceDataReader.PreviewData(50, commandContext.EngineCallContext);

                        previewDataRows.AddRange(previewDataResult.Rows);
                        rowCount = previewDataResult.TotalRows;
                    }
                    catch (TablePropertiesValidationException propException)
                    {
                        message = propException.Message;
                        propertyValidationErrorsMap = propException.PropertyValidationErrorsMap;
                    }

                    // Check the connector capabilities; if the row count capability is supported, call GetRowCount.
                    var getConnectorCapabilities = this.commandFactory.Get("getConnectorCapabilities");
                    var getCapabilitiesParams = getConnectorCapabilities.ParametersFactory.Create(parameters.ConnectionStringJson, parameters.UserId,
                                                                     parameters.CredentialsConnectionString, new string[0]);
                    var result = getConnectorCapabilities.Command.Execute(commandContext, getCapabilitiesParams) as GetConnectorCapabilitiesCommand.Response;
                    if (rowCount < 0 && result.Capabilities.HasCapability("RowCountCapability"))
                    {
                        rowCount = GetRowCount(sourceConnection, tableInfo, sourceInfoMetadata, commandContext, fieldMetadataParameters);
                    }
                }
                else
                {
                    message = LocalizableResourcesUI.GetPreviewCommand_UnableToShowPreviewColumnData;
                }
                return new Response(previewDataRows, rowCount, message, detailMessage, propertyValidationErrorsMap);
            }
        }

        /// <summary>
        /// Asks the source metadata service for the count through IRowCountCapability. Any failure,
        /// including the service not implementing that interface, is logged with the base exception
        /// message and yields -1, so a count failure never fails the preview.
        /// </summary>
        private long GetRowCount(ISourceConnection sourceConnection, TableInfo tableInfo, SourceInfoMetadata sourceInfoMetadata,
                                      ICommandContext commandContext, GetFieldMetadataParameters getFieldMetadataParameters)
        {
            long rowCount = -1;
            try
            {
                var rowCountCapability = this.sourceMetadataService as IRowCountCapability;
                if (rowCountCapability == null)
                    throw new NotImplementedException("The source metadata does not implement the IRowCountCapability interface. This is required to support the row count capability.");
                
                rowCount = rowCountCapability.GetRowCount(sourceConnection, tableInfo, sourceInfoMetadata, commandContext.EngineCallContext, getFieldMetadataParameters);
            }
            catch (Exception ex)
            {
                SdkLogger.Error(ex.GetBaseException().Message, null);
            }

            return rowCount;
        }

        /// <summary>
        /// Success is always true; errors are signalled through HasPreviewError, which is set when
        /// there is a non-blank message or at least one validation error.
        /// </summary>
        [DataContract]
        private class Response : DataContractResponse
        {
            public Response(IEnumerable<PreviewDataRow> rows, long rowCount, string errorMessage = null, string detailMessage = null, NameValuePair[] propertyValidationErrorsMap = null)
            {
                // The rows sequence is enumerated once here and stored as an array.
                this.Rows    = rows.ToArray();
                this.RowCount = rowCount;
                this.ErrorMessage = errorMessage;
                this.DetailMessage = detailMessage;
                this.PropertyValidationErrorsMap = propertyValidationErrorsMap;
                this.HasTablePropertyValidationErrors = (propertyValidationErrorsMap != null && propertyValidationErrorsMap.Any());
                this.HasPreviewError = (!string.IsNullOrWhiteSpace(this.ErrorMessage) || this.HasTablePropertyValidationErrors);
                this.Success = true;
            }

            [DataMember(Name = "qPreview")]
            internal PreviewDataRow[] Rows { get; set; }

            [DataMember(Name = "rowCount")]
            internal long RowCount { get; set; }

            [DataMember(Name = "message")]
            internal string ErrorMessage { get; set; }

            [DataMember(Name = "detailMessage")]
            internal string DetailMessage { get; set; }

            [DataMember(Name = "hasPreviewError")]
            internal bool HasPreviewError { get; set; }

            [DataMember(Name = "hasTablePropertyValidationErrors")]
            internal bool HasTablePropertyValidationErrors { get; set; }

            [DataMember(Name = "propertyValidationErrorsMap")]
            public NameValuePair[] PropertyValidationErrorsMap { get; private set; }
        }
    }
}
