/*
 * Builds a load script for one or more table selections. Each selection becomes a table
 * description plus a list of selected fields, and all of them go to the query builder service
 * together with the source info and the user query string. For each selection, Execute first tries
 * the per-session table info cache, feeding it the required select properties for the connection's
 * set key and the request's select properties. It builds the table info directly when the cache is
 * disabled or returns null. Nested selections get a hierarchical field tree and flat ones get a
 * plain field list, and the script is wrapped in a Response that reports success.
 */
using System;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.DataContracts;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Utilities;
using Garvovex.Connectors.SDK.Common.Factories;
using System.Linq;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Command implementation for retrieving the generated script for the selected table 
    /// and fields for the given source
    /// </summary>
    public class GetGeneratedScriptCommand : IConnectorCommand
    {
        #region Fields and Private Properties

        private readonly IQueryBuilderService queryBuilderService;

        private readonly ISourceMetadataService sourceMetadataService;

        /// <summary>
        /// Connection properties factory instance
        /// </summary>
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        private readonly TableInfoCacheService _tableInfoCacheService;

        private readonly IConnectorMetadataService _connectorMetadataService;

        #endregion

        #region IConnectorCommand implementation

        public GetGeneratedScriptCommand(IQueryBuilderService queryBuilderService, ISourceMetadataService sourceMetadataService, IConnectionPropertiesFactory connectionPropertiesFactory, TableInfoCacheService tableInfoCacheService, IConnectorMetadataService connectorMetadataService)
        {
            this.queryBuilderService = queryBuilderService;
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            _tableInfoCacheService = tableInfoCacheService;
            _connectorMetadataService = connectorMetadataService;
        }

        /// <summary>
        /// Leaves every dependency null; DummyGetGeneratedScriptCommand uses it and overrides
        /// Execute, so those fields are not read there.
        /// </summary>
        protected GetGeneratedScriptCommand()
        {
            
        }

        /// <summary>
        /// Executes the command to retrieve the generated script for the given selected table and fields
        /// </summary>
        public virtual DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // Requires a GetGeneratedScriptCommandParameters instance; the as-cast gives null for
            // any other request type.
            var parameters = requestParameters as GetGeneratedScriptCommandParameters;
            var selectionInfoList = new List<GenerateScriptSelectionInfo>();

            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId,
                       parameters.CredentialsConnectionString);

            var sourceInfo = sourceMetadataService.GetSourceInfoMetadata(connectionProperties, commandContext.EngineCallContext);

            // get the cache
            var tableInfoCache = _tableInfoCacheService.GetCache(commandContext.SessionId);
            // Each QueryBuilderInfo yields exactly one GenerateScriptSelectionInfo, kept in the
            // same order as the request list.
            foreach (var selection in parameters.QueryBuilderInfoList)
            {
                // Format:
                // myServer.myDB
                // myServer.myDB.myOwner
                string dbName, ownerName;
                GetTableCustomParameters(selection.TableQualifiers, connectionProperties.SetKey, out dbName, out ownerName);

                // Get the TableInfo from cache. This may return null. If it does,
                // we will revert to the older method to build the tableInfo
                TableInfo tableInfo = null;

                // When the cache is disabled, tableInfo stays null and the fallback below always
                // runs.
                if (tableInfoCache.Enabled)
                {
                    // get the PrerequisiteCommand properties for the selected connection this can
                    // return an empty property list if no config type is found
                    SelectPrerequisiteType prerequisiteType;
                    // prerequisiteType tells the cache lookup which prerequisite kind applies to
                    // this property set; selectProperties may be an empty list.
                    var selectProperties = _connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out prerequisiteType);
                    
                    // Null SelectProperties become an empty map; two properties with the same Name
                    // make ToDictionary throw an ArgumentException.
                    var requestedProperties = (parameters.SelectProperties ?? new List<Property>()).ToDictionary(pair => pair.Name, pair => (object)pair.Value);

                    // Values supplied by the request win; the selection's own table key and
                    // qualifiers are added only when the request lacks them.
                    if (!requestedProperties.ContainsKey("tableKey"))
                    {
                        requestedProperties.Add("tableKey", selection.TableKey);
                    }

                    if (!requestedProperties.ContainsKey("tableQualifiers"))
                    {
                        requestedProperties.Add("tableQualifiers", selection.TableQualifiers);
                    }

                    // Build the metadata parameters to create the tableInfo
                    tableInfo = CommandUtils.GetTableInfoFromCache(tableInfoCache, selection.TableKey, selection.TableName, selection.TableQualifiers, requestedProperties, prerequisiteType, selectProperties);
                }

                if (tableInfo == null)
                {
                    // The hierarchical builder is chosen when the metadata service also implements
                    // IHierarchicalTableInfoFactory, and ParametersDictionary values are boxed to
                    // object for it. Otherwise a plain TableInfo carries only the table name and
                    // qualifiers.
                    tableInfo = sourceMetadataService is IHierarchicalTableInfoFactory
                        ? SelectionMetadataUtils.BuildHierarchicalTableInfo(selection, parameters.ParametersDictionary.ToDictionary(kvp=>kvp.Key, kvp=>(object) kvp.Value))
                        : new TableInfo(selection.TableName, selection.TableQualifiers);
                }

                SelectedFieldsInfo selectedFieldsInfo;

                if (selection.HasNestedTables)
                {
                    selectedFieldsInfo = SelectionMetadataUtils.BuildSelectedFieldsInfoHierarchy(selection);
                }
                else
                {
                    // The identifier name is preferred for the field reference, with the display
                    // name used only when it is null; the alias passes through unchanged.
                    var selectedFieldInfoList = selection.Fields.Select(f => new SelectedFieldInfo(f.IdentifierName ?? f.DisplayName, f.AliasName));

                    selectedFieldsInfo = new SelectedFieldsInfo(selection.TableName, selectedFieldInfoList);
                }

                selectionInfoList.Add(new GenerateScriptSelectionInfo(tableInfo,selectedFieldsInfo));
            }

            // Both the built selection infos and the raw QueryBuilderInfoList are passed, along
            // with the ForQDL flag from the request.
            var script = queryBuilderService.BuildWithGeneratedLoad(connectionProperties, sourceInfo, selectionInfoList, parameters.QueryString, parameters.QueryBuilderInfoList, parameters.ForQDL);

            return new Response(script);
        }

        /// <summary>
        /// Picks database and owner names from the qualifier list according to the prerequisite
        /// type of the property set. For example, qualifiers ["Sales", "dbo"] give dbName "Sales"
        /// and ownerName "dbo" for DatabaseAndOwner. They give "Sales" and an empty owner for
        /// Database, and an empty database with owner "dbo" for Owner. A one-element list never
        /// yields an owner.
        /// </summary>
        private void GetTableCustomParameters(IList<string> tableQualifiers, string propertiesSetId, out string dbName, out string ownerName)
        {
            // method to try to make this configuration entry driven.
            // there can only be one database per script
            // parameter[0] : database alias
            // parameter[1] : other prerequisite information

            SelectPrerequisiteType prerequisiteType;
            // Only the out parameter is needed here; the returned property list is discarded.
            _connectorMetadataService.GetRequiredSelectProperties(propertiesSetId, out prerequisiteType);
            // A null list is treated as empty, so both outputs become empty strings.
            if (tableQualifiers == null) tableQualifiers = new List<string>();
            dbName = tableQualifiers.Any() && (prerequisiteType == SelectPrerequisiteType.Database || prerequisiteType == SelectPrerequisiteType.DatabaseAndOwner)
                ? tableQualifiers[0]
                : string.Empty;
            // there can be only one owner per script
            // parameter[1] : owner alias
            ownerName = (tableQualifiers.Count() > 1) && (prerequisiteType == SelectPrerequisiteType.Owner || prerequisiteType == SelectPrerequisiteType.DatabaseAndOwner) ? tableQualifiers[1] : string.Empty;
        }

        #endregion

        /// <summary>
        /// Specialized of the base GetGeneratedScriptCommand for testing 
        /// </summary>
        public class DummyGetGeneratedScriptCommand : GetGeneratedScriptCommand
        {
            public DummyGetGeneratedScriptCommand() { }

            /// <summary>
            /// Returns a successful response with an empty script without calling any service.
            /// </summary>
            public override DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
            {
                return new GetGeneratedScriptCommand.Response(string.Empty);
            }
        }

        #region Constructoes

        /// <summary>
        /// Serializes a single script member; Success is set to true for every instance.
        /// </summary>
        [DataContract]
        protected class Response: DataContractResponse
        {
            public Response(string script)
            {
                Script=script;
                Success=true;
            }

            [DataMember(Name="script")]
            public string Script { get; private set; }
        }

        #endregion
    }
}
