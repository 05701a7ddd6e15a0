/*
 * Builds one load script per requested table: for each query-builder entry it resolves a table
 * description from the session's table cache, or creates a new one, and refills that description's
 * custom properties from the request. It then has the query builder generate the script and, for
 * tables that were already cached, may prepend a preceding load statement. Finally it labels the
 * script with the table name and collects it with the table key. The cached table descriptions are
 * changed in place, so later requests in the same session see the properties written here. The
 * response also reports whether the query builder produces a custom load statement for these
 * connection properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.Extractor.JSON
{
    public class CustomGetSelectScriptCommand : IConnectorCommand
    {
        /// <summary>
        /// Generates the script text from source info, table info and the selected fields.
        /// </summary>
        private readonly IQueryBuilderService queryBuilderService;
        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        /// <summary>
        /// Holds table descriptions per session, so the same table object can be reused across
        /// requests.
        /// </summary>
        private readonly TableInfoCacheService _tableInfoCacheService;
        private readonly IConnectorMetadataService _connectorMetadataService;

        public CustomGetSelectScriptCommand(IQueryBuilderService queryBuilderService,
            ISourceMetadataService sourceMetadataService,
            IConnectionPropertiesFactory connectionPropertiesFactory, TableInfoCacheService tableInfoCacheService, IConnectorMetadataService connectorMetadataService)
        {

            this.queryBuilderService = queryBuilderService;
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            _tableInfoCacheService = tableInfoCacheService;
            _connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var parameters = requestParameters as GetSelectScriptCommandParameters;
            var generatedScriptList = new List<GeneratedScriptInfo>();
            var props = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);
            var sourceInfo = sourceMetadataService.GetSourceInfoMetadata(props, commandContext.EngineCallContext);
            // The cache is taken once per call and shared by every table in the request.
            var tableInfoCache = _tableInfoCacheService.GetCache(commandContext.SessionId);
            foreach (var queryBuilderInfo in parameters.QueryBuilderInfoList)
            {
                var selectedFields = queryBuilderInfo.BuildSelectedFields().ToArray();
                string dbName;
                string ownerName;
                // Splits the table qualifiers into database and owner names according to the
                // connector's select prerequisites.
                GetTableCustomParameters(_connectorMetadataService, queryBuilderInfo.TableQualifiers, props.SetKey, out dbName, out ownerName);

                // Uses the explicit table key when one is given; otherwise looks the table up by
                // its qualifiers and name.
                var tableInfo = string.IsNullOrWhiteSpace(queryBuilderInfo.TableKey) ? tableInfoCache.GetTableInfo(queryBuilderInfo.TableQualifiers, queryBuilderInfo.TableName) : tableInfoCache.GetTableInfo(queryBuilderInfo.TableKey);
                // Only tables found in the cache may get a preceding load below; newly created
                // descriptions never do.
                var tableInfoAlreadyExists = true;
                if (tableInfo == null)
                {
                    tableInfo = new TableInfo(queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers,
                        queryBuilderInfo.BuildSelectedFields().ToArray(), queryBuilderInfo.PropertiesList);
                    tableInfoAlreadyExists = false;
                }
                else
                {
                    // A cached description still holds the properties from an earlier request, so
                    // both collections are emptied before they are refilled from this request.
                    tableInfo.PropertiesList.Clear();
                    tableInfo.CustomProperties.Clear();
                }

                var propertiesInfo = queryBuilderInfo.PropertiesList.FirstOrDefault(f => f.Name == "ScriptProperties"); ;
                if (propertiesInfo != null)
                {
                    // Plain script properties store the display name as the value.
                    foreach (var property in propertiesInfo.SubPropertyList)
                    {
                        tableInfo.CustomProperties.Add(property.Name, property.DisplayName);
                    }
                }

                var propertiesInfoHier = queryBuilderInfo.PropertiesList.FirstOrDefault(f => f.Name == "HierScriptProperties");
                if (propertiesInfoHier != null)
                {
                    foreach (var property in propertiesInfoHier.SubPropertyList)
                    {
                        // Hierarchy script properties prefer the explicit value and fall back to
                        // the display name when the value is null.
                        tableInfo.CustomProperties.Add(property.Name, property.Value ?? property.DisplayName);
                    }
                }


                var conditions = queryBuilderInfo.PropertiesList.FirstOrDefault(f => f.Name == "Conditions");
                if (conditions != null)
                    tableInfo.PropertiesList.Add(conditions);

                // The method entry is copied into the custom properties under its own name, with
                // its raw value.
                var tFrmMethodInfo = queryBuilderInfo.PropertiesList.FirstOrDefault(f => f.Name == "TFRMETHOD"); ;
                if (tFrmMethodInfo != null)
                {
                    tableInfo.CustomProperties.Add(tFrmMethodInfo.Name, tFrmMethodInfo.Value);
                }

                // Hierarchical tables build their field selection from the hierarchy; flat tables
                // map each field's identifier, or its display name when the identifier is null, to
                // its alias.
                var selectedInfo = tableInfo is HierarchicalTableInfo
                    ? queryBuilderInfo.BuildSelectedFieldsInfoHierarchy()
                    : new SelectedFieldsInfo(queryBuilderInfo.TableName,
                        queryBuilderInfo.Fields.Select(
                            f => new SelectedFieldInfo(f.IdentifierName ?? f.DisplayName, f.AliasName)),
                        null);
                var script = queryBuilderService.Build(sourceInfo, tableInfo, selectedInfo, queryBuilderInfo.TableQualifiers, false, true);

                // A hierarchy script is detected by a case-insensitive search for the word in the
                // generated text, not by the table type.
                var isHierarchy = script.IndexOf("HIERARCHY", StringComparison.InvariantCultureIgnoreCase) >= 0;
                bool includesPrecedingLoad = false;
                //For hierarchies, aliasing is done inside the SQL which means that the preceding load is not necessary
                if (tableInfoAlreadyExists && !isHierarchy && queryBuilderInfo.IncludePrecedingLoad)
                {
                    // Produces "identifier.alias" pairs from the cached fields; e.g. field COL1
                    // with cached alias Customer gives "COL1.Customer", and a field with no cached
                    // match gives "COL1." because the alias is null.
                    var aliases = queryBuilderInfo.Fields.Select(f =>
                    {
                        var alias = tableInfo.Fields.FirstOrDefault(tableField => tableField.Name == f.IdentifierName)?.Alias;
                        return string.Format(@"{0}.{1}", f.IdentifierName, alias);
                    });

                    var preceddingLoad = new LoadStatementBuilderService().Build(selectedFields,
                        aliases.ToList(), null, true);

                    // The preceding load comes first, then two line breaks, then the generated
                    // script.
                    script = string.Format(@"{0}{1}{1}{2}", preceddingLoad, Environment.NewLine, script);
                    includesPrecedingLoad = true;
                }

                // Labels the script with the table name; a table named Orders yields "[Orders]:"
                // on its own line before the script.
                script = string.Format("[{0}]:\n", tableInfo.TableName) + script;

                // Returns the caller's table key when one was sent, otherwise the key of the
                // resolved table description, so the caller can match each script to its request.
                generatedScriptList.Add(new GeneratedScriptInfo(string.IsNullOrWhiteSpace(queryBuilderInfo.TableKey) ? tableInfo.Key : queryBuilderInfo.TableKey, script, includesPrecedingLoad));

            }

            return new Response(generatedScriptList, queryBuilderService.GeneratesCustomLoadStatement(props));
        }

        /// <summary>
        /// Maps qualifiers to database and owner by position: index 0 is the database and index 1
        /// is the owner. Each is kept only if the prerequisite type asks for it; e.g. ["DB1","OWN"]
        /// with Owner gives db null and owner "OWN", and with DatabaseAndOwner it gives both. Null
        /// or short qualifier lists yield null for the missing positions.
        /// </summary>
        internal static void GetTableCustomParameters(IConnectorMetadataService metadataService, IList<string> tableQualifiers, string propertiesSetId, out string dbName, out string ownerName)
        {
            SelectPrerequisiteType type;
            metadataService.GetRequiredSelectProperties(propertiesSetId, out type);

            if (tableQualifiers == null)
                tableQualifiers = new List<string>();

            if (tableQualifiers.Count() >= 1)
                switch (type)
                {
                    case SelectPrerequisiteType.Database:
                    case SelectPrerequisiteType.DatabaseAndOwner:
                        dbName = tableQualifiers[0];
                        break;
                    default:
                        dbName = null;
                        break;
                }
            else
                dbName = null;

            if (tableQualifiers.Count() >= 2)
                switch (type)
                {
                    case SelectPrerequisiteType.Owner:
                    case SelectPrerequisiteType.DatabaseAndOwner:
                        ownerName = tableQualifiers[1];
                        break;
                    default:
                        ownerName = null;
                        break;
                }
            else
                ownerName = null;
        }

        [DataContract]
        class Response : DataContractResponse
        {
            /// <summary>
            /// Marks the response as successful; no failure response is built in this command.
            /// </summary>
            public Response(List<GeneratedScriptInfo> generatedScriptList, bool generatesCustomLoadStatement)
            {
                GeneratedScriptList = generatedScriptList;
                GeneratesCustomLoadStatement = generatesCustomLoadStatement;
                Success = true;
            }

            [DataMember(Name = "generatedScriptList")]
            public List<GeneratedScriptInfo> GeneratedScriptList { get; set; }

            [DataMember(Name = "generatesCustomLoadStatement")]
            public bool GeneratesCustomLoadStatement { get; internal set; }
        }

        [DataContract]
        internal class GeneratedScriptInfo
        {
            /// <summary>
            /// Serialized as tableKey, script and includesPrecedingLoad.
            /// </summary>
            public GeneratedScriptInfo(string tableKey, string scriptText, bool includesPrecedingLoad)
            {

                TableKey = tableKey;
                Text = scriptText;
                IncludesPrecedingLoad = includesPrecedingLoad;
            }

            [DataMember(Name = "tableKey")]
            internal string TableKey { get; set; }
            [DataMember(Name = "script")]
            internal string Text { get; set; }

            [DataMember(Name = "includesPrecedingLoad")]
            public bool IncludesPrecedingLoad { get; set; }
        }
    }
}
