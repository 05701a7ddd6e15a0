/*
 * Builds GetAuthenticateUrlCommandParameters and decides which connection data becomes the JSON
 * connection string.
 */
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetAuthenticateUrlCommandParametersFactory : ICommandParametersFactory
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        public GetAuthenticateUrlCommandParametersFactory(IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Override using userparametercs
            string connectionStringParam = userParameters[0];

            // A non-blank connection string takes priority. It is parsed without a user id or
            // credentials, serialized to JSON, and replaces the user parameter.
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                connectionStringParam = JsonUtils.ToJson(this.connectionPropertiesFactory.CreateFromConnectionString(connectionString, null, null));
            }

            return new GetAuthenticateUrlCommandParameters(connectionStringParam, userId, credentialsConnectionString);
        }

    }
}
