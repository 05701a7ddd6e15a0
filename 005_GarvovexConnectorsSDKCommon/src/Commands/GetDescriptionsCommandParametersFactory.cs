/*
 * Parses a descriptions request exactly like a get-tables request by delegating to a new
 * GetTablesCommandParametersFactory. This is why GetDescriptionsCommand reads its request as
 * GetTablesCommandParameters.
 */
namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetDescriptionsCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            return new GetTablesCommandParametersFactory().Create(connectionString, userId, credentialsConnectionString, userParameters);
        }
    }
}
