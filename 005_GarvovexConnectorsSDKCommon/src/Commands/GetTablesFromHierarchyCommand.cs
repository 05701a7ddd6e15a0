/*
 * Returns the children of one node in a connector's table hierarchy and can record them in the
 * session's table-info cache. The parameters factory takes connection properties from user
 * parameter 2, the node key from 3 and the parent key from 4. Execute clears the database and/or
 * owner entries the connector's select prerequisites do not use. It then overlays the select
 * properties and asks the source metadata service for the hierarchy. When caching is enabled and
 * tables came back, it updates and saves the session cache, which lets a later field-info request
 * reuse those entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetTablesFromHierarchyCommandParametersFactory : ICommandParametersFactory
    {
        /// <summary>
        /// userParameters must hold at least five entries, or indexing 3 and 4 throws.
        /// </summary>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            var parameters = new Dictionary<string, object>();
            var properties = CommandUtils.GetConnectionPropertiesFromUserParameters(userParameters, parametersIndex: 2);

            // Grab the key and parent key to get the child list.
            parameters.Add("key", userParameters[3]);
            parameters.Add("parentKey", userParameters[4]);

            return new GetTablesCommandParameters(connectionString, userId, credentialsConnectionString, parametersDictionary: parameters, selectProperties: properties);
        }
    }

    public class GetTablesFromHierarchyCommand : IConnectorCommand, IMetadataCache
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;

        public TableInfoCacheService CacheService { get; set; }

        public GetTablesFromHierarchyCommand(ISourceMetadataService metadataService, IConnectionPropertiesFactory connectionPropertiesFactory, IConnectorMetadataService connectorMetadataService, TableInfoCacheService cacheService)
        {
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
            CacheService = cacheService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var parameters = requestParameters as GetTablesCommandParameters;
            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);

            // Gather the connector's metadata for the get tables properties
            SelectPrerequisiteType prerequisites;
            // Only the prerequisites output matters here; the returned select properties are
            // discarded.
            connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out prerequisites);

            // Make sure that the connetor handles the database and owner as specified and clear the parameters that were not needeb
            if (prerequisites == SelectPrerequisiteType.SchemaAndTableType || prerequisites == SelectPrerequisiteType.Owner)
            {
                parameters.ParametersDictionary["database"] = null;
            }
            if (prerequisites == SelectPrerequisiteType.SchemaAndTableType || prerequisites == SelectPrerequisiteType.Database)
            {
                parameters.ParametersDictionary["owner"] = null;
            }
            // This runs after the clearing, so a select property named "database" or "owner" can
            // set that entry again.
            if (parameters.SelectProperties != null)
            {
                ApplyCustomParametersFromProperties(parameters.ParametersDictionary, parameters.SelectProperties);
            }

            var args = GetTableMetadataParameters.Create(parameters.ParametersDictionary, null);
            bool completeHierarchyLoad;
            var tables = this.metadataService.GetTableHierarchy(connectionProperties, args, out completeHierarchyLoad);

            SdkLogger.Info($"GetTablesFromHierarchy returning {tables?.Count() ?? 0} tables", commandContext.EngineCallContext);

            // Caching happens only when a cache service is present, caching is enabled and at
            // least one table was returned. The state is saved right after the update so the
            // session's later commands can read it.
            if ((CacheService != null) && CacheService.CachingEnabled && tables.Any())
            {
                var tableInfoCache = this.CacheService.GetCache(commandContext.SessionId);
                this.UpdateCacheWithHierarchy(tableInfoCache, tables);
                this.CacheService.SaveCurrentState(commandContext.SessionId);
            }

            return new Response(tables, completeHierarchyLoad);
        }

        /// <summary>
        /// Update cached table info with hierarchy info for response to FieldInfo command
        /// Afterwards FieldInfo uses the cached entry and can use the correct table connector
        /// </summary>
        private void UpdateCacheWithHierarchy(TableInfoCache tableInfoCache, IEnumerable<HierarchicalTableInfo> tables)
        {
            if (tableInfoCache == null || tables == null)
            {
                return;
            }

            tableInfoCache.UpdateCache(tables);
        }

        /// <summary>
        /// Writes every property, including nested ones, into customParameters by name, and
        /// replaces values already there. Sub-properties are applied before their parent, so a
        /// parent with the same name as a child overwrites it.
        /// </summary>
        public static void ApplyCustomParametersFromProperties(IDictionary<string, object> customParameters, IEnumerable<Property> properties)
        {
            foreach (var property in properties)
            {
                object value = property.Value;

                // Checkbox values become booleans: "True" gives true and a blank value gives
                // false. A value that is not a boolean string, such as "yes", makes Boolean.Parse
                // throw.
                if (property.Value != null && property.InputType == "checkbox")
                {
                    var valueStr = property.Value.ToString(CultureInfo.InvariantCulture);
                    value = !String.IsNullOrWhiteSpace(valueStr) && Boolean.Parse(valueStr);
                }

                if (property.SubPropertyList != null)
                {
                    ApplyCustomParametersFromProperties(customParameters, property.SubPropertyList);
                }

                if (customParameters.ContainsKey(property.Name))
                {
                    customParameters[property.Name] = value;
                }
                else
                {
                    customParameters.Add(property.Name, value);
                }
            }
        }

        [DataContract]
        class Response : DataContractResponse
        {
            public Response(IEnumerable<HierarchicalTableInfo> tables, bool completeHierarchyLoad)
            {
                // The tables are copied into an array so the serialized response holds a fixed
                // list.
                this.Tables = tables.ToArray();
                // Passes on the service's flag saying whether the hierarchy load was complete.
                this.CompleteHierarchyLoad = completeHierarchyLoad;
                this.Success = true;
            }

            [DataMember(Name = "tables")]
            internal HierarchicalTableInfo[] Tables
            {
                get;
                set;
            }

            [DataMember(Name = "completeHierarchyLoad")]
            internal bool CompleteHierarchyLoad
            {
                get;
                set;
            }
        }
    }
}
