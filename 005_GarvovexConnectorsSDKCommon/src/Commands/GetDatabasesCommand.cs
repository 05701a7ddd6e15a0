/*
 * Lists the databases a connection can see and marks the connection's own database as the default.
 * The parameters factory keeps only the connection string, user id and credentials. Execute
 * rebuilds the connection properties from those values and asks the connector metadata which
 * select prerequisite applies. It queries container names only when databases take part in that
 * prerequisite; every other prerequisite yields an empty but successful response.
 */
using System.Collections.Generic;
using System.Linq;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Exceptions;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetDatabasesCommandParametersFactory : ICommandParametersFactory
    {
        /// <summary>
        /// The userParameters array is not read, so any positional values from the caller are
        /// dropped.
        /// </summary>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            return new GetDatabasesCommandParameters(connectionString, userId, credentialsConnectionString);
        }
    }

    [DataContract]
    public class GetDatabasesCommandParameters : CommandParametersBase
    {
        public GetDatabasesCommandParameters(string connectionString, string userId, string credentialsConnectionString)
            : base(connectionString, userId, credentialsConnectionString)
        {
        }
    }

    public class GetDatabasesCommand : IConnectorCommand
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;

        public GetDatabasesCommand(ISourceMetadataService metadataService, IConnectionPropertiesFactory connectionPropertiesFactory, IConnectorMetadataService connectorMetadataService)
        {
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // The as cast yields null for any other parameter type, and the next line then throws
            // a NullReferenceException.
            var parameters = requestParameters as GetDatabasesCommandParameters;
            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);

            // Only the out prerequisite decides the branch below; the returned property list is
            // not consulted here.
            var requiredSelectProperties = connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out SelectPrerequisiteType requiredSelectPrerequisite);

            // Database and DatabaseAndOwner are the only prerequisites that include a database
            // level.
            if (requiredSelectPrerequisite == SelectPrerequisiteType.Database || requiredSelectPrerequisite == SelectPrerequisiteType.DatabaseAndOwner)
            {
                var databaseNames = metadataService.GetContainerNames(connectionProperties, commandContext.EngineCallContext);
                var databaseInfos = databaseNames.Select(containerName => new DatabaseInfo(containerName)).ToList();

                // Example: if the property tagged "database" holds "Sales" and the container names
                // are ["HR", "Sales"], only "Sales" gets IsDefault true. A blank value or a name
                // with no match marks nothing.
                var databaseProperty = connectionProperties.GetConnectionPropertyByMetadataTag("database");
                if (databaseProperty != null && !string.IsNullOrWhiteSpace(databaseProperty.Value))
                {
                    // The match uses ordinal ==, so it is case-sensitive, and when names repeat
                    // only the first one is marked.
                    var defaultDatabase = databaseInfos.FirstOrDefault(db => db.Name == databaseProperty.Value);
                    if (defaultDatabase != null)
                    {
                        defaultDatabase.IsDefault = true;
                    }
                }

                return new Response(databaseInfos);
            }

            return new Response(new DatabaseInfo[0]);
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            public Response(IEnumerable<DatabaseInfo> databases)
            {
                // Copying to an array fixes the list at construction. Success is set true
                // unconditionally.
                Databases = databases.ToArray();
                Success = true;
            }

            [DataMember(Name = "databases")]
            public DatabaseInfo[] Databases { get; set; }
        }
    }
}
