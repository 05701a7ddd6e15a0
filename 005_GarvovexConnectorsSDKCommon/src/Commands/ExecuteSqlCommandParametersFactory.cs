/*
 * Builds ExecuteSqlCommandParameters, passing the first user parameter, or null when the array is
 * empty or null. With a null array, ?. makes the comparison false.
 */
namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class ExecuteSqlCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            return new ExecuteSqlCommandParameters(connectionString, userId, credentialsConnectionString, userParameters?.Length >= 1 ? userParameters[0] : null);
        }
    }
}
