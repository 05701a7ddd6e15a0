/*
 * Lists the tables for a database and owner pair and records them in the per-session table cache.
 * The parameters factory requires at least two positional values, database and owner, and reads
 * connection properties from position 2 as select properties. Execute clears the levels that the
 * connector's select prerequisite excludes, queries the source and logs the count. When caching is
 * on, it merges the tables into the session cache and saves it; GetFieldsCommand later reads table
 * entries from that same cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Exceptions;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetTablesCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // A null array or one with fewer than two values throws UserParametersException.
            if (userParameters == null || userParameters.Count() < 2)
            {
                throw new UserParametersException(LocalizableResourcesUI.GetTablesCommand_Execute_The_GetTablesCommand_call_requires_two_parameters);
            }

            var paramDict = GetParametersDictionary(new[]
                                                {
                                                    "database",
                                                    "owner",
                                                }, userParameters);

            // Position 2 holds connection-style properties. If it is absent or does not parse, the
            // constructor below substitutes an empty list.
            var selectProperties = CommandUtils.GetConnectionPropertiesFromUserParameters(userParameters, 2);

            if (selectProperties != null)
            {
                CommandUtils.ExtractPropertyIfNeeded(selectProperties, paramDict, "database");
                CommandUtils.ExtractPropertyIfNeeded(selectProperties, paramDict, "owner");
            }

            return new GetTablesCommandParameters(connectionString, userId, credentialsConnectionString, paramDict, selectProperties);
        }

        private IDictionary<string, object> GetParametersDictionary(IEnumerable<string> propertyNames, string[] userParameters)
        {
            // Create always passes a non-null array, so this null branch is never reached from it.
            if (propertyNames == null)
            {
                return null;
            }

            var count = 0;
            // Each distinct name takes the next array position in order. Unlike the GetFields
            // version, a name past the end of userParameters throws instead of getting null. The
            // length check in Create keeps both positions in range here.
            return propertyNames.Distinct().ToDictionary(p => p, p => (object)userParameters[count++]);
        }
    }

    [DataContract]
    public class GetTablesCommandParameters : CommandParametersBase
    {
        public GetTablesCommandParameters(string connectionString, string userId, string credentialsConnectionString, IDictionary<string, object> parametersDictionary, List<Property> selectProperties)
            : base(connectionString, userId, credentialsConnectionString)
        {
            ParametersDictionary = parametersDictionary;
            // Null becomes an empty list, so GetTableMetadataParameters always receives a list.
            SelectProperties = selectProperties ?? new List<Property>();
        }

        [DataMember(Name = "parametersDictionary")]
        public IDictionary<string, object> ParametersDictionary { get; set; }

        [DataMember(Name = "selectProperties")]
        public List<Property> SelectProperties { get; private set; }
    }

    public class GetTablesCommand : IConnectorCommand, IMetadataCache
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;

        public TableInfoCacheService CacheService { get; set; }

        public GetTablesCommand(ISourceMetadataService metadataService,
              IConnectionPropertiesFactory connectionPropertiesFactory, 
              IConnectorMetadataService connectorMetadataService, 
              TableInfoCacheService tableInfoCacheService)
        {
            CacheService = tableInfoCacheService;
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // The as cast yields null for any other parameter type, and the next line then throws.
            var parameters = requestParameters as GetTablesCommandParameters;
            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);

            var requiredSelectProperties = connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out SelectPrerequisiteType requiredSelectPrequisite);

            // Table and Owner prerequisites have no database level, and Table and Database have no
            // owner level, so those keys become null before the metadata parameters are built from
            // them.
            if (requiredSelectPrequisite == SelectPrerequisiteType.Table || requiredSelectPrequisite == SelectPrerequisiteType.Owner)
            {
                parameters.ParametersDictionary["database"] = null;
            }

            if (requiredSelectPrequisite == SelectPrerequisiteType.Table || requiredSelectPrequisite == SelectPrerequisiteType.Database)
            {
                parameters.ParametersDictionary["owner"] = null;
            }

            var tableParameters = GetTableMetadataParameters.Create(parameters.ParametersDictionary, parameters.SelectProperties);
            var tables = metadataService.GetTables(connectionProperties, tableParameters, commandContext.EngineCallContext);

            // The null-conditional count logs 0 when the source returns null.
            SdkLogger.Info($"GetTablesCommand returning {tables?.Count() ?? 0} tables", commandContext.EngineCallContext);

            // Cache tables
            if (CacheService.CachingEnabled && tables != null)
            {
                // The cache is updated only for a non-null result. It is saved right after the
                // merge so the session's stored state includes these tables.
                var cache = CacheService.GetCache(commandContext.SessionId);
                cache.UpdateCache(tables);

                CacheService.SaveCurrentState(commandContext.SessionId);
            }

            return new Response(tables);
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            public Response(IEnumerable<TableInfo> tables)
            {
                // The response always reports success once the tables are materialised.
                Tables = tables.ToArray();
                Success = true;
            }

            [DataMember(Name = "tables")]
            internal TableInfo[] Tables { get; set; }
        }
    }
}
