/*
 * Builds GetFileInfoCommandParameters from merged connection data and a file path taken from the
 * user parameters.
 */
namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetFileInfoCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connstring, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Merge connection string with connection string provided in user parameters + try to fetch credentials
            var parameters = CommandUtils.GetConnectionParameters(connstring, userId, credentialsConnectionString, userParameters);
            // The path is the fourth user parameter. Fewer than four entries, or the literal text
            // "null", give an empty string, while [a, b, c, "x.csv"] gives "x.csv".
            var filePath = userParameters.Length > 3 && userParameters[3] != "null" ? userParameters[3] : string.Empty;
            return new GetFileInfoCommandParameters(parameters.ConnectionString, parameters.UserId, parameters.CredentialsString, parameters.IsConnectionStringJson, filePath);
        }
    }
}
