/*
 * Tests whether a connection works and reports a success flag with a message and detail message.
 * The parameters factory reads positional user parameters and falls back to the engine's
 * connection string and stored credentials when those values are missing, so that Execute always
 * receives connection JSON. Execute builds connection properties from that JSON and hands them,
 * together with the connection name and id, to the test service, whose result it returns
 * unchanged.
 */
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Services;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class TestConnectionCommandParametersFactory : ICommandParametersFactory
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        public TestConnectionCommandParametersFactory(IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // The positions are 0 for connection JSON, 1 for account id, 2 for raw credentials, 4
            // for connection name and 5 for connection id; position 3 is not read. A missing
            // position gives an empty string for JSON and null for the rest.
            var connectionJson = userParameters.Length > 0 ? userParameters[0] : string.Empty;
            var requiredAccountId = userParameters.Length > 1 ? userParameters[1] : null;
            // Credentials that are only whitespace count as missing and are not converted.
            var requiredCredentials = userParameters.Length > 2 && !string.IsNullOrWhiteSpace(userParameters[2]) ? CommandUtils.CreateCredentialsConnectionString(userParameters[2]) : null;
            var connectionName = userParameters.Length > 4 ? userParameters[4] : null;
            var connectionId = userParameters.Length > 5 ? userParameters[5] : null;

            // When only the engine connection string is present, it is parsed without a user or
            // credentials and re-serialized, because Execute reads JSON.
            if (!string.IsNullOrWhiteSpace(connectionString) && string.IsNullOrWhiteSpace(connectionJson))
            {
                connectionJson = JsonUtils.ToJson(connectionPropertiesFactory.CreateFromConnectionString(connectionString, null, null));
            }

            // When no credentials came from the parameters, the stored credentials are decoded and
            // the caller's userId replaces any account id from position 1.
            if (string.IsNullOrWhiteSpace(requiredCredentials) && !string.IsNullOrEmpty(credentialsConnectionString))
            {
                requiredAccountId = userId;
                requiredCredentials = ConnectionStringParser.Decode(credentialsConnectionString);
            }

            return new TestConnectionCommandParameters(connectionJson, requiredAccountId, requiredCredentials, connectionName, connectionId);
        }
    }

    [DataContract]
    public class TestConnectionCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// The connection JSON travels in the base class's connection string slot.
        /// </summary>
        public TestConnectionCommandParameters(string connectionStringJson, string userId, string credentialsConnectionString, string connectionName, string connectionID)
            : base(connectionStringJson, userId, credentialsConnectionString)
        {
            ConnectionName = connectionName;
            ConnectionId = connectionID;
        }

        [DataMember(Name = "connectionName")]
        public string ConnectionName { get; private set; }

        [DataMember(Name = "connectionId")]
        public string ConnectionId { get; private set; }
    }

    public class TestConnectionCommand : IConnectorCommand
    {
        private readonly ITestConnectionService testConnectionService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        public TestConnectionCommand(ITestConnectionService testConnectionService, IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            this.testConnectionService = testConnectionService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var parameters = requestParameters as TestConnectionCommandParameters;

            string message, detailMessage;
            // CreateFromJson is used here, unlike the other commands, because the factory
            // guarantees JSON.
            var connectionProperties = connectionPropertiesFactory.CreateFromJson(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);
            // The service reports its outcome through the return value and the two out messages.
            var success = testConnectionService.Test(connectionProperties, out message, out detailMessage, commandContext.EngineCallContext, parameters.ConnectionName, parameters.ConnectionId);
            return new Response(message, detailMessage, success);
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            /// <summary>
            /// InternalError is left at its default of false.
            /// </summary>
            public Response(string message, string detailMessage, bool success)
            {
                Message = message;
                DetailMessage = detailMessage;
                Success = success;
            }

            [DataMember(Name = "message")]
            public string Message { get; set; }

            [DataMember(Name = "detailMessage")]
            public string DetailMessage { get; set; }
        }
    }
}
