/*
 * Lists tables for the select dialog and caches them per session. The parameter factory turns
 * positional user parameters into a name-to-value dictionary of database and owner, plus optional
 * extra properties taken from a JSON third parameter. GetTablesNoCacheCommand clears database or
 * owner according to the connector's select prerequisite and fetches the tables from the source
 * metadata service. It stores them in the session's table cache and saves it, which is where the
 * fields command later finds each table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using Newtonsoft.Json.Linq;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.Extractor.JSON
{
    public class GetTablesNoCacheCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Database and owner are required; null or fewer than two entries throws
            // ArgumentException.
            if (userParameters == null || userParameters.Count() < 2)
            {
                throw new ArgumentException(LocalizableResourcesUI.GetTablesCommand_Execute_The_GetTablesCommand_call_requires_two_parameters, "userParameters");
            }

            // Names pair with parameters by position: ["Sales", "dbo"] gives database = "Sales"
            // and owner = "dbo".
            var parametersDictionary = GetParametersDictionary(new[] { "database", "owner" }, userParameters);

            List<Property> selectProperties = null;
            // A blank or whitespace third entry counts as absent and leaves selectProperties null.
            if (userParameters.Length > 2 && !string.IsNullOrWhiteSpace(userParameters[2]))
            {
                string jsonString = userParameters[2];
                // Each propertiesList item uses its name for both Property constructor arguments,
                // so {"propertiesList":[{"name":"region","value":"EU"}]} adds region = "EU" to the
                // dictionary; text that is not valid JSON makes JObject.Parse throw.
                var extraProperties = 
                    JObject.Parse(jsonString)["propertiesList"].Select(el => new Property((string)el["name"], (string)el["name"]) { Value = (string)el["value"] });
                // A property named database or owner, or one listed twice, makes the dictionary's
                // Add throw ArgumentException.
                extraProperties.ForEach(p => parametersDictionary.Add(p.Name, p.Value));

                // The same list is also read in full into Property objects for the table metadata
                // parameters.
                selectProperties = CommandUtils.GetConnectionPropertiesFromUserParameters(userParameters, 2);
            }

            return new GetTablesCommandParameters(connectionString, userId, credentialsConnectionString, parametersDictionary, selectProperties);
        }

        private IDictionary<string, object> GetParametersDictionary(IEnumerable<string> propertyNames, string[] userParameters)
        {
            // The counter advances once per name as ToDictionary enumerates, so values follow the
            // order of propertyNames; the caller's length check covers both names.
            int i = 0;
            return propertyNames.ToDictionary(p => p, p => (object)userParameters[i++]);
        }
    }

    internal class GetTablesNoCacheCommand : IConnectorCommand
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;

        /// <summary>
        /// Settable after construction; Execute reads it on every call.
        /// </summary>
        public TableInfoCacheService CacheService { get; set; }

        public GetTablesNoCacheCommand(ISourceMetadataService metadataService,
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
            // Expects GetTablesCommandParameters, the type the parameter factory above produces.
            var parameters = requestParameters as GetTablesCommandParameters;

            IConnectionProperties connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);

            SelectPrerequisiteType prerequisiteType;
            connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out prerequisiteType);

            if (prerequisiteType == SelectPrerequisiteType.None || prerequisiteType == SelectPrerequisiteType.Owner)
            {
                parameters.ParametersDictionary["database"] = null; //This will set to current database
            }

            if (prerequisiteType == SelectPrerequisiteType.None || prerequisiteType == SelectPrerequisiteType.Database)
            {
                parameters.ParametersDictionary["owner"] = null; //This will set to connection user
            }

            // SelectProperties is null when the request had no third parameter.
            GetTableMetadataParameters tableParameters = GetTableMetadataParameters.Create(parameters.ParametersDictionary, parameters.SelectProperties);

            IEnumerable<TableInfo> tables = metadataService.GetTables(connectionProperties, tableParameters, commandContext.EngineCallContext);

            TableInfoCache cache = this.CacheService.GetCache(commandContext.SessionId);

            // The cache update and save come after the fetch, so if GetTables throws, the session
            // cache is left untouched.
            cache.UpdateCache(tables);

            this.CacheService.SaveCurrentState(commandContext.SessionId);

            return new Response(tables);
        }

        [System.Runtime.Serialization.DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Copies the tables into an array serialized under "tables" and marks the response
            /// successful.
            /// </summary>
            public Response(IEnumerable<TableInfo> tables)
            {
                Tables = tables.ToArray();
                Success = true;
            }

            [System.Runtime.Serialization.DataMember(Name = "tables")]
            internal TableInfo[] Tables { get; set; }
        }
    }
}
