using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Builds one load script per entry in QueryBuilderInfoList, in input order, each tagged with
    /// its table key and whether a preceding load was prepended.
    /// </summary>
    public class GetSelectScriptCommand : IConnectorCommand, IMetadataCache
    {
        private readonly IQueryBuilderService queryBuilderService;
        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ICommandFactory commandFactory;
        private TableInfoCacheService _tableInfoCacheService;
        private readonly IConnectorMetadataService _connectorMetadataService;

        public GetSelectScriptCommand(IQueryBuilderService queryBuilderService, ISourceMetadataService sourceMetadataService, IConnectionPropertiesFactory connectionPropertiesFactory, ICommandFactory commandFactory, TableInfoCacheService tableInfoCacheService, IConnectorMetadataService connectorMetadataService)
        {
            this.queryBuilderService = queryBuilderService;
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.commandFactory = commandFactory;
            _tableInfoCacheService = tableInfoCacheService;
            _connectorMetadataService = connectorMetadataService;
        }

        public TableInfoCacheService CacheService
        {
            get { return _tableInfoCacheService; }
            set { _tableInfoCacheService = value; }
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var parameters = requestParameters as GetSelectScriptCommandParameters;
            var generatedScriptInfo = new List<GeneratedScriptInfo>();
            var connProps = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);
            // Get the source info necessary for building the queries for the selected tables.
            var sourceInfo = sourceMetadataService.GetSourceInfoMetadata(connProps, commandContext.EngineCallContext);

            // Get the cached table list if it exists. This can only have data if it is configured to cache.
            var cachedTableList = _tableInfoCacheService.GetCache(commandContext.SessionId);

            foreach (var query in parameters.QueryBuilderInfoList)
            {
                var selectedFields = SelectionMetadataUtils.BuildSelectedFields(query).ToArray();

                // dbName and ownerName are read from the qualifiers according to the connector's
                // prerequisites. They are used only when table info has to be fetched again.
                GetTableCustomParameters(_connectorMetadataService, query.TableQualifiers, connProps.SetKey, out string dbName, out string ownerName);

                // Look in the cache, using the same table information from the InvokeTableInfoCommand to look and see if we have the information cached. The key does not have to be the same because we will not rely on the HasColumns flag which can be inaccurate from the SaS SDK.
                TableInfo tableInfo = null;

                // The cache is consulted only when caching is enabled. Otherwise tableInfo stays
                // null and is always built fresh below.
                if (CacheService.CachingEnabled)
                {
                    // Get the ones that should have been submitted by InvokeGetTableInfo
                    var customParameters = parameters.SelectProperties.ToDictionary(pair => pair.Name, pair => (object)pair.Value);

                    // Values from SelectProperties take precedence. The query's table key and
                    // qualifiers are added only when no select property of that name exists, so
                    // they never overwrite one.
                    if (!customParameters.ContainsKey("tableKey"))
                    {
                        customParameters.Add("tableKey", query.TableKey);    
                    }

                    if (!customParameters.ContainsKey("tableQualifiers"))
                    {
                        customParameters.Add("tableQualifiers", query.TableQualifiers);
                    }

                    // Get the connector's metadata associated to the select properties
                    SelectPrerequisiteType prerequisites;
                    var connectorSelectProperties = _connectorMetadataService.GetRequiredSelectProperties(connProps.SetKey, out prerequisites);

                    tableInfo = CommandUtils.GetTableInfoFromCache(cachedTableList, query.TableKey, query.TableName, query.TableQualifiers, customParameters, prerequisites, connectorSelectProperties);

                    // Table properties have changed, also no need to check if they are a getTable set property, if they weren't on the getTable they would set force refresh in the GetTableInfoProperties method.
                    if ((tableInfo != null) && (CommandUtils.HasSelectPropertiesChanged(tableInfo, parameters.SelectProperties, "InfluencesFields", out var changedGetTablesProps)))
                    {
                        tableInfo = CommandUtils.CreateAndUpdateTableInfo(commandFactory, cachedTableList, _tableInfoCacheService, commandContext, query, dbName, ownerName, parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString, parameters.SelectProperties);
                    }
                }

                // If we haven't found the data in the cache, we need to call the get fields command
                if (tableInfo == null)
                {
                    // Just query with hierarchy for the optimization of the changes of hierarchy, if we just have to re-build select scripts with the required node cost exceed, in these scenarios tableInfo may be null
                    if (this.sourceMetadataService is IHierarchicalTableInfoFactory)
                    {
                        tableInfo = CommandUtils.CreateAndUpdateTableInfo(commandFactory, cachedTableList, _tableInfoCacheService, commandContext, query, dbName, ownerName, parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString, parameters.SelectProperties);
                    }
                    else
                    {
                        // Non-hierarchical sources get a flat TableInfo built only from the
                        // query's selected fields. The source is not called.
                        tableInfo = new TableInfo(query.TableName, query.TableQualifiers, SelectionMetadataUtils.BuildSelectedFields(query).ToArray(), query.PropertiesList, query.LoadProperties);
                    }
                }
                else
                {
                    // A cached entry is reused, but its properties and load properties are
                    // replaced by this request's. This mutates the cached object itself, so the
                    // script reflects the current selection.
                    tableInfo.PropertiesList.Clear();
                    query.PropertiesList.ToList().ForEach(p => tableInfo.PropertiesList.Add(p));
                    tableInfo.LoadProperties = query.LoadProperties;
                }

                // The selected fields may have had metadata matched, the query building service doesn't need that data though. It has been assumed the schemas are consistent.
                var selectedFieldsInfo = tableInfo is HierarchicalTableInfo ? SelectionMetadataUtils.BuildSelectedFieldsInfoHierarchy(query) : new SelectedFieldsInfo(query.TableName, query.Fields.Select(f => new SelectedFieldInfo(f.IdentifierName ?? f.DisplayName, f.AliasName)), null);

                //hierarchical table keys can contain special info
                SelectionMetadataUtils.UpdateTableInfoTableKeys(tableInfo as HierarchicalTableInfo, selectedFieldsInfo);

                var result = this.queryBuilderService.Build(sourceInfo, tableInfo, selectedFieldsInfo, query.TableQualifiers, forQDL: false, includeTableLabel: true, connectionProperties: connProps, connectionName: parameters.ConnectionName);

                var containsPrecedingLoadStatement = false; // assume false and change when we apply the precedingLoad
                if (query.IncludePrecedingLoad)
                {
                    IList<string> aliases = null;
                    string qualifiedTableName = null;

                    // CloudMigration: If the connector will be generating the CustomLoadStatement, then apply aliases.
                    if(this.queryBuilderService.UseTableNameAlias(connProps))
                    {
                        // CloudMigration: Connectors like SalesForce, that generate the CustomLoadStatement, need the "FROM <TableName>" to be provided so it will be overriden.
                        qualifiedTableName = query.TableName;
                    }
                    else
                    {
                        aliases = query.Fields.Select(f=>f.AliasName).ToList();
                    }

                    var precedingLoad = new LoadStatementBuilderService().Build(selectedFields, aliases, qualifiedTableName, addFields: true);
                    // Produces preceding load, newline, newline, query, which leaves one empty
                    // line between the two statements.
                    result = string.Format("{0}{1}{1}{2}", precedingLoad, Environment.NewLine, result);
                    containsPrecedingLoadStatement = true; // Preceding load has been successfully applied
                }

                // Override properties in script
                result = queryBuilderService.OverridePropertiesForScript(result, connProps, parameters.SelectProperties);

                generatedScriptInfo.Add(new GeneratedScriptInfo(string.IsNullOrEmpty(query.TableKey) ? tableInfo.Key : query.TableKey, result, containsPrecedingLoadStatement));
            }

            // The custom-load-statement flag is decided per connection, not per table.
            return new Response(generatedScriptInfo, queryBuilderService.GeneratesCustomLoadStatement(connProps));
        }

        /// <summary>
        /// Determine if this connection supports the owner or database information in the connection string
        /// </summary>
        public static void GetTableCustomParameters(IConnectorMetadataService metadataService, IList<string> tableQualifiers, string propertiesSetId, out string dbName, out string ownerName)
        {
            SelectPrerequisiteType prerequisites;
            metadataService.GetRequiredSelectProperties(propertiesSetId, out prerequisites);

            if (tableQualifiers == null)
            {
                tableQualifiers = new List<string>();
            }

            // Fixup the parameters if they either come back as null from the qualifiers, or are an empty string. This is memory hungry and could be refactored, but for representation is nice to keep the domain metadata in connector metadata.
            dbName = (tableQualifiers.Any() && ((prerequisites == SelectPrerequisiteType.Database || prerequisites == SelectPrerequisiteType.DatabaseAndOwner) )) ? tableQualifiers[0] : null;

            if ((prerequisites == SelectPrerequisiteType.DatabaseAndOwner) && (tableQualifiers.Count > 1))
            {
                ownerName = tableQualifiers[1];
            }
            else
            {
                //Owner is stored at index 0 when database is not required or is not provided and owner is required.
                ownerName = ((prerequisites == SelectPrerequisiteType.Owner) && tableQualifiers.Any()) ? tableQualifiers[0] : null;    
            }
        }

        [DataContract]
        class Response : DataContractResponse
        {
            public Response(List<GeneratedScriptInfo> generatedScriptList, bool generatesCustomLoadStatement)
            {
                this.GeneratedScriptList = generatedScriptList;
                this.GeneratesCustomLoadStatement = generatesCustomLoadStatement;
                this.Success = true;
            }

            [DataMember(Name = "generatedScriptList")]
            public List<GeneratedScriptInfo> GeneratedScriptList
            {
                get;
                set;
            }

            [DataMember(Name = "generatesCustomLoadStatement")]
            public bool GeneratesCustomLoadStatement
            {
                get;
                internal set;
            }
        }
    }

    /// <summary>
    /// The serialized names tableKey, script and includesPrecedingLoad form the response contract,
    /// so renaming the properties does not change the wire format.
    /// </summary>
    [DataContract]
    class GeneratedScriptInfo
    {
        public GeneratedScriptInfo(string tableKey, string scriptText, bool includesPrecedingLoad)
        {
            this.TableKey = tableKey;
            this.Text = scriptText;
            this.IncludesPrecedingLoad = includesPrecedingLoad;
        }

        [DataMember(Name = "tableKey")]
        internal string TableKey
        {
            get;
            set;
        }

        [DataMember(Name = "script")]
        internal string Text
        {
            get;
            set;
        }

        [DataMember(Name = "includesPrecedingLoad")]
        public bool IncludesPrecedingLoad
        {
            get;
            set;
        }
    }
}
