/*
 * Returns the field metadata for one table. The parameters factory maps up to six positional user
 * parameters onto named keys and parses table and select property lists. Execute first clears the
 * database and owner levels that the connector's select prerequisite excludes, then builds the
 * field metadata parameters. With caching off it asks the source directly. Otherwise it finds or
 * creates the table's entry in the per-session cache, which GetTablesCommand also fills. It loads
 * fields into that entry on first use and saves the session cache. When the cached entry already
 * has fields, it refreshes the entry through the getTables command if select properties that
 * influence fields have changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Exceptions;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetFieldsCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // At least database, owner and table must be supplied; a null array or a shorter one
            // throws UserParametersException before anything else runs.
            if (userParameters == null || userParameters.Count() < 3)
            {
                throw new UserParametersException(LocalizableResourcesUI.GetFieldsCommand_Execute_The_GetFieldsCommand_call_requires_three_parameters);
            }

            // Example: ["db", "dbo", "Orders"] gives database "db", owner "dbo" and table
            // "Orders", with tableKey, tableProperties and selectProperties set to null.
            var paramDict = GetParametersDictionary(new[]
                                                {
                                                    "database",
                                                    "owner",
                                                    "table",
                                                    "tableKey",
                                                    "tableProperties",
                                                    "selectProperties",
                                                }, userParameters);

            // Positions 4 and 5 are the same slots as the tableProperties and selectProperties
            // keys above; here they are parsed into property lists.
            var tableProperties = CommandUtils.GetPropertiesFromUserParameters(userParameters, 4);
            var selectProperties = CommandUtils.GetPropertiesFromUserParameters(userParameters, 5);

            // ExtractPropertyIfNeeded is called for the database and owner keys only when select
            // properties were parsed.
            if (selectProperties != null)
            {
                CommandUtils.ExtractPropertyIfNeeded(selectProperties, paramDict, "database");
                CommandUtils.ExtractPropertyIfNeeded(selectProperties, paramDict, "owner");
            }
            return new GetFieldsCommandParameters(connectionString, userId, credentialsConnectionString, selectProperties, tableProperties, paramDict);
        }

        /// <summary>
        /// The value selector runs once per name in order, and the captured counter turns each name
        /// into its position. Names past the end of the array get null instead of throwing. A
        /// repeated name would make ToDictionary throw an ArgumentException.
        /// </summary>
        private IDictionary<string, object> GetParametersDictionary(IEnumerable<string> propertyNames, string[] userParameters)
        {
            var count = 0;
            return propertyNames.ToDictionary(p => p, p =>
            {
                var index = count++;
                return index < userParameters.Length ? (object)userParameters[index] : null;
            });
        }
    }

    [DataContract]
    public class GetFieldsCommandParameters : CommandParametersBase
    {
        public GetFieldsCommandParameters(string connectionString, string userId, string credentialsConnectionString, List<Property> selectProperties, List<Property> tableProperties, IDictionary<string, object> parametersDictionary)
            : base(connectionString, userId, credentialsConnectionString)
        {
            SelectProperties = selectProperties;
            TableProperties = tableProperties;
            ParametersDictionary = parametersDictionary;
        }

        /// <summary>
        /// SelectProperties and TableProperties have no DataMember attribute, so data contract
        /// serialization of this class leaves them out.
        /// </summary>
        public List<Property> SelectProperties { get; private set; }

        public List<Property> TableProperties { get; private set; }

        [DataMember(Name = "parametersDictionary")]
        public IDictionary<string, object> ParametersDictionary { get; set; }
    }

    public class GetFieldsCommand : IConnectorCommand, IMetadataCache
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;
        private readonly ICommandFactory commandFactory;

        public GetFieldsCommand(ISourceMetadataService metadataService,
            IConnectionPropertiesFactory connectionPropertiesFactory,
            IConnectorMetadataService connectorMetadataService,
            TableInfoCacheService tableInfoCacheService,
            ICommandFactory commandFactory)
        {
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
            this.commandFactory = commandFactory;
            CacheService = tableInfoCacheService;
        }

        /// <summary>
        /// The setter is public, and Execute reads the current value on every call.
        /// </summary>
        public TableInfoCacheService CacheService { get; set; }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var parameters = requestParameters as GetFieldsCommandParameters;

            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);

            var requiredSelectProperties = connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out SelectPrerequisiteType requiredSelectPrequisite);

            // Table and Owner prerequisites have no database level, and Table and Database
            // prerequisites have no owner level. Example: under Database, the database key is kept
            // and owner becomes null. This edits the shared dictionary, so the cache lookup and
            // table creation below see the cleared values too.
            if (requiredSelectPrequisite == SelectPrerequisiteType.Table || requiredSelectPrequisite == SelectPrerequisiteType.Owner)
            {
                parameters.ParametersDictionary["database"] = null;
            }

            if (requiredSelectPrequisite == SelectPrerequisiteType.Table || requiredSelectPrequisite == SelectPrerequisiteType.Database)
            {
                parameters.ParametersDictionary["owner"] = null;
            }

            // This must run after the clearing so that excluded levels never reach the metadata
            // parameters.
            var fieldMetadataParams = GetFieldMetadataParameters.Create(parameters.ParametersDictionary, parameters.SelectProperties);

            // With caching off, fields are fetched from the source on every call and nothing is
            // stored.
            if (!CacheService.CachingEnabled)
            {
                return new Response(metadataService.GetFields(connectionProperties, fieldMetadataParams, commandContext.EngineCallContext));
            }

            // The cache is keyed by session id, so each session has its own table entries.
            var cache = CacheService.GetCache(commandContext.SessionId);

            var tableInfo = CommandUtils.GetTableInfoFromCache(
                cache, 
                fieldMetadataParams.TableKey,
                fieldMetadataParams.TableName,
                fieldMetadataParams.TableQualifiers,
                parameters.ParametersDictionary,
                requiredSelectPrequisite,
                requiredSelectProperties);

            if (tableInfo != null)
            {
                // A cached entry's name, key and qualifiers replace the request's values, so later
                // calls use the cached identity. Null qualifiers stay null.
                fieldMetadataParams.TableName = tableInfo.TableName;
                fieldMetadataParams.TableKey = tableInfo.Key;
                fieldMetadataParams.TableQualifiers = tableInfo.TableQualifiers?.ToList();
            }

            if (tableInfo == null)
            {
                // On a cache miss, the entry is built from the raw dictionary values. SafeGet is
                // used for keys that may be absent, and tableQualifiers is not among the keys the
                // parameters factory fills.
                tableInfo = CommandUtils.CreateAndUpdateTableInfo(
                    commandFactory,
                    cache,
                    CacheService,
                    commandContext,
                    parameters.ParametersDictionary["database"] as string,
                    parameters.ParametersDictionary["owner"] as string,
                    parameters.ParametersDictionary["table"] as string,
                    parameters.ParametersDictionary.SafeGet("tableKey") as string,
                    parameters.ParametersDictionary.SafeGet("tableQualifiers") as IList<string>,
                    parameters.ConnectionStringJson,
                    parameters.UserId,
                    parameters.CredentialsConnectionString,
                    parameters.SelectProperties);

                if (tableInfo == null)
                {
                    // A null result after creation means the table could not be resolved, and the
                    // message names the requested table.
                    throw new InvalidOperationException(string.Format(LocalizableResourcesUI.GetFieldsCommand_Execute__0__table_is_not_found__Please_reopen_the_select_dialog_, fieldMetadataParams.TableName));
                }
            }

            // Fields are fetched only once per cached entry. The session cache is then saved so
            // that the populated fields persist.
            if (!tableInfo.HasFieldsPopulated)
            {
                var fields = metadataService.GetFields(connectionProperties, fieldMetadataParams, commandContext.EngineCallContext);
                tableInfo.SetFields(fields);
                CacheService.SaveCurrentState(commandContext.SessionId);
            }
            else if (parameters.ParametersDictionary.ContainsKey("selectProperties") && parameters.ParametersDictionary["selectProperties"] != null)
            {
                // This branch runs only when cached fields exist and the request carried a
                // selectProperties JSON string. Changes are checked only for properties flagged
                // "InfluencesFields".
                var selectProperties =
                    JsonUtils.ParseJson<List<Property>>(parameters.ParametersDictionary["selectProperties"].ToString());

                if (CommandUtils.HasSelectPropertiesChanged(tableInfo, selectProperties, "InfluencesFields", out var changedProps))
                {
                    // These are positional getTables parameters. "{}" sits at position 2, where
                    // the getTables factory reads its select properties. Positions 3 and 4 lie
                    // past the two keys that factory maps.
                    var tableParameters = new[]
                    {
                        fieldMetadataParams.ContainerName,
                        fieldMetadataParams.OwnerName,
                        "{}",
                        fieldMetadataParams.TableKey,
                        string.Empty
                    };

                    // The command is looked up by the name "getTables", and its own factory builds
                    // the parameters, which are then cast with as.
                    var getTablesCommand = commandFactory.Get("getTables");
                    var tableParametrs = getTablesCommand.ParametersFactory.Create(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString, tableParameters) as GetTablesCommandParameters;

                    // The updated entry replaces tableInfo, so the refreshed fields are returned.
                    // When nothing changed, the cached fields are returned as they are.
                    tableInfo = CommandUtils.UpdateTableInfo(commandContext, getTablesCommand, fieldMetadataParams, tableParametrs, changedProps, cache, CacheService, null, null, false);
                }
            }

            return new Response(tableInfo.Fields);
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            public Response(IEnumerable<FieldInfo> fields)
            {
                // DataContractSerializer writes members marked DataMember even when they are
                // internal, so Fields still appears as "fields".
                Fields = fields.ToArray();
                Success = true;
            }

            [DataMember(Name = "fields")]
            internal FieldInfo[] Fields { get; set; }
        }
    }
}
