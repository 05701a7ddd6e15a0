using System.Runtime.Serialization;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// GetToken command base that uses oauth security.
    /// </summary>
    public abstract class GetTokenCommandBase : IConnectorCommand
    {
        private readonly IConnectionPropertiesFactory _connectionPropertiesFactory;

        /// <summary>
        /// Gets the Token value.
        /// </summary>
        /// <param name="commandContext">The command context.</param>
        /// <param name="sourceId">The source type taken from the connection properties.</param>
        /// <param name="properties">The connection properties.</param>
        /// <param name="pinOrCode">The Oauth pin or code value.</param>
        /// <returns>Returns the Token or empty if one is not found.</returns>
        public abstract string GetToken(ICommandContext commandContext, string sourceId, ConnectionProperties properties, string pinOrCode);

        /// <summary>
        /// Initializes an instance of <see cref="GetTokenCommandBase"/>
        /// </summary>
        /// <param name="connectionPropertiesFactory">Connection properties factory</param>
        public GetTokenCommandBase(IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            _connectionPropertiesFactory = connectionPropertiesFactory;
        }

        /// <summary>
        /// Executes a command
        /// </summary>
        /// <param name="commandContext">Command context</param>
        /// <param name="requestParameters">Request parameters</param>
        /// <returns>Command response. If command fails <see cref="Garvovex.Connectors.SDK.Common.DataContracts.DataContractResponse.Success" /> should be set to false and <see cref="Garvovex.Connectors.SDK.Common.DataContracts.DataContractResponse.ErrorMessage" /></returns>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // The assert covers debug runs only. In release, a wrong type gives a null param and
            // the next line throws.
            DebugHelper.Assert(requestParameters is GetTokenCommandParameters);
            GetTokenCommandParameters param = requestParameters as GetTokenCommandParameters;
            ConnectionProperties props = _connectionPropertiesFactory.CreateFromJson(param.ConnectionStringJson, param.UserId, param.CredentialsConnectionString);
            // A missing sourceType property reaches GetToken as an empty string, not null.
            Property prop = props.GetConnectionProperty("sourceType");
            // Success is always true. Whatever GetToken returns, including an empty token, is
            // passed through as is.
            return new Response(GetToken(commandContext, prop != null ? prop.Value : "", props, param.PinValue));
        }

        #region Classes
        /// <summary>
        /// JSON-serializable response
        /// </summary>
        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Initializes an instance of Response
            /// </summary>
            /// <param name="token">Token</param>
            public Response(string token)
            {
                Token = token;
                Success = true;
            }

            /// <summary>
            /// <see cref="GetTokenCommandBase.GetToken" />
            /// </summary>
            [DataMember(Name = "token")]
            internal string Token { get; set; }
        }
        #endregion
    }
}
