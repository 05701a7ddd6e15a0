/*
 * Builds select dialog configuration parameters from the three connection values. The
 * userParameters array is not used, so any extra user input passed in is ignored.
 */
namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetSelectDialogConfigurationInfoCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            return new GetSelectDialogConfigurationInfoCommandParameters(connectionString, userId, credentialsConnectionString);
        }
    }
}
