using Garvovex.Connectors.SDK.Common.JSON;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Request parameters factory class
    /// </summary>
    public class GetTokenCommandParametersFactory : ICommandParametersFactory
    {
        #region Fields
        private readonly Factories.IConnectionPropertiesFactory connectionPropertiesFactory;
        #endregion

        /// <summary>
        /// Creates an instance of <see cref="GetTokenCommandParametersFactory"/>
        /// </summary>
        /// <param name="connectionPropertiesFactory"></param>
        public GetTokenCommandParametersFactory(Factories.IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        /// <summary>
        /// Creating command parameters
        /// </summary>        
        /// <param name="connectionString">The Connections Settings information as retrieved from Set Script call</param>
        /// <param name="userId">The User ID for this command</param>
        /// <param name="credentialsConnectionString">The Connection Settings credentials as retrieved from Set Script call</param>
        /// <param name="userParameters">The User parameters sent from the script, parameter with index 0 should contain connection string</param>
        /// <returns>Created command parameters</returns>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            var connectionStringJson = userParameters[0];
            // The PIN sits at index 3. A missing entry or the literal text "null" both become an
            // empty string.
            var pinValue = userParameters.Length > 3 && userParameters[3] != "null" ? userParameters[3] : string.Empty;
            //if the credentialsconnectionstring is empty - some connectors send it in a different param
            credentialsConnectionString = string.IsNullOrEmpty(credentialsConnectionString) ? userParameters[2] : credentialsConnectionString;
            // A non-blank connection string takes precedence over index 0. It is parsed and
            // re-serialized to JSON without user or credentials.
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                connectionStringJson = JsonUtils.ToJson(connectionPropertiesFactory.CreateFromConnectionString(connectionString, null, null));
            }
            return new GetTokenCommandParameters(connectionStringJson, userId, credentialsConnectionString, pinValue);
        }
    }
}
