/*
 * Builds DownloadFileCommandParameters by merging connection data through
 * CommandUtils.GetConnectionParameters and reading the file path from the user parameters.
 */
namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class DownloadFileCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connstring, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Merge connection string with connection string provided in user parameters + try to fetch credentials
            var parameters = CommandUtils.GetConnectionParameters(connstring, userId, credentialsConnectionString, userParameters);
            // The path is the fourth user parameter. It becomes an empty string when there are
            // fewer than four entries or the value is the literal text "null", so [a, b, c,
            // "null"] gives "". Length is read here without a null check.
            var filePath = userParameters.Length > 3 && userParameters[3] != "null" ? userParameters[3] : string.Empty;
            return new DownloadFileCommandParameters(parameters.ConnectionString, parameters.UserId, parameters.CredentialsString, parameters.IsConnectionStringJson, filePath);
        }
    }
}
