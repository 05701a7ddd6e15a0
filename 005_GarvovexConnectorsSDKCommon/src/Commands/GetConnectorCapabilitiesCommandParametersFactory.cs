/*
 * Builds capabilities command parameters from the three connection inputs.
 */
namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetConnectorCapabilitiesCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(
            string connectionString, 
            string userId,
            string credentialsConnectionString,
            string[] userParameters)
        {
            // userParameters is ignored; only the three connection values reach the new parameters
            // object.
            return new GetConnectorCapabilitiesCommandParameters(connectionString, userId, credentialsConnectionString);
        }
    }
}
