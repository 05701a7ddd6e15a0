namespace Garvovex.Connectors.SDK.Common.Commands
{
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Collections.Generic;

    using Garvovex.Connectors.SDK.Common.DataContracts;
    using Garvovex.Connectors.SDK.Common.Factories;
    using Garvovex.Connectors.SDK.Common.Metadata;
    using Garvovex.Connectors.SDK.Common.Services;

    /// <summary>
    /// Creates the <see cref="GetOwnersCommandParameters"/> from the request parameters.
    /// </summary>
    public class GetOwnersCommandParametersFactory : ICommandParametersFactory
    {
        /// <summary>
        /// Creates the command parameters.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="credentialsConnectionString">The credentials connection string.</param>
        /// <param name="userParameters">The user parameters; the first one, if any, is the database name.</param>
        /// <returns>The command parameters.</returns>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Only the first user parameter is read, as the database name. A null or empty array
            // gives a null database, and any further values are ignored.
            return new GetOwnersCommandParameters(connectionString, userId, credentialsConnectionString, userParameters != null && userParameters.Length != 0 ? userParameters[0] : null);
        }
    }

    /// <summary>
    /// This Command parameters data contract class provides the properties that define the named storage system container whose owners are to be retrieved.
    /// </summary>
    [DataContract]
    public class GetOwnersCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetOwnersCommandParameters"/> class.
        /// </summary>
        /// <param name="connectionString">A string contained in the connection file that links to the content source. For example, <code>CUSTOM CONNECT TO "connectstring=dsn=Excel Files";</code> The connection string parameter name/value pairs are connector specific.</param>
        /// <param name="userId">The Garvovex Sense user id. For example, <code>DOMAIN\USERNAME.</code></param>
        /// <param name="credentialsConnectionString">The credentials connection string if provided by the calling user.</param>
        /// <param name="database">Refers to <see cref="Database" />. </param>
        public GetOwnersCommandParameters(string connectionString,  string userId,  string credentialsConnectionString, string database) : base(connectionString, userId,  credentialsConnectionString)
        {
            // The database may be null when the request carried no user parameters.
            this.Database = database;
        }

        /// <summary>
        /// Gets or sets the name of the storage system container.
        /// It may be empty if the <see cref="SelectPrerequisiteType"/> is set to <code>None</code> or <code>Owner</code>.
        /// </summary>
        [DataMember(Name = "database")]
        public string Database { get; internal set; }
    }

    /// <summary>
    /// This command returns the storage system owner names from the source.
    /// </summary>
    /// <example>The following is an example usage of this command.
    /// <code LineNumbers="true" lang="mvc-json" title="Command.json request structure">
    /// HTTP request
    /// https://localhost:5555/data/postcommand
    /// Request parameters 
    /// {
    ///   "capability": "getOwners",
    ///   "userName": "{userName}",
    ///   "userParameters": [ "myDatabase" ],
    ///   "parameters": {
    ///   }
    /// }
    /// 
    /// <code LineNumbers="true" lang="json" title="Response payload">
    /// </code>
    /// </example>
    public class GetOwnersCommand : IConnectorCommand
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory = null;
        private readonly IConnectorMetadataService connectorMetadataService = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetOwnersCommand"/> class.
        /// </summary>
        /// <param name="metadataService">The source metadata service.</param>
        /// <param name="connectionPropertiesFactory">The connection properties factory.</param>
        /// <param name="connectorMetadataService">The connection metadata service.</param>
        public GetOwnersCommand(ISourceMetadataService metadataService, IConnectionPropertiesFactory connectionPropertiesFactory, IConnectorMetadataService connectorMetadataService)
        {
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <param name="commandContext">The command context.</param>
        /// <param name="requestParameters">The request containing the command parameters.</param>
        /// <returns>The command response.</returns>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // The cast yields null for any other parameter type, so this command expects
            // GetOwnersCommandParameters from its own parameters factory.
            GetOwnersCommandParameters parameters = requestParameters as GetOwnersCommandParameters;
            var connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);
            
            SelectPrerequisiteType selectPrerequisiteType;
            // Only the prerequisite type is needed here. The returned select properties are
            // discarded.
            this.connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out selectPrerequisiteType);

            // Owners are listed only for connectors whose tables are qualified by an owner. Every
            // other prerequisite type gets an empty list, still with a successful response.
            if (selectPrerequisiteType == SelectPrerequisiteType.Owner || selectPrerequisiteType == SelectPrerequisiteType.DatabaseAndOwner)
            {
                List<NamedItem> owners = (from objectName in this.metadataService.GetOwnerNames(connectionProperties, new GetOwnerMetadataParameters
                {
                    ContainerName = (selectPrerequisiteType == SelectPrerequisiteType.Database || selectPrerequisiteType == SelectPrerequisiteType.DatabaseAndOwner ? parameters.Database : null),
                },  commandContext.EngineCallContext)
                                          select new NamedItem(objectName)).ToList();

                return new Response(owners);
            }

            // The response is an empty array rather than null, so the dialog always receives an
            // "owners" list.
            return new Response(new NamedItem[] { });
        }

        /// <summary>
        /// Contains the command response.
        /// </summary>
        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="GetOwnersCommand.Response"/> class.
            /// </summary>
            /// <param name="owners">The list of owner names to return to the response.</param>
            public Response(IEnumerable<NamedItem> owners)
            {
                // The owners are materialised once, so the serialized array reflects them as they
                // were at this point.
                this.Owners = owners.ToArray();
                this.Success = true;
            }

            /// <summary>
            /// Gets or sets the array of owner names to return to the response.
            /// </summary>
            [DataMember(Name = "owners")]
            internal NamedItem[] Owners { get; set; }
        }
    }
}
