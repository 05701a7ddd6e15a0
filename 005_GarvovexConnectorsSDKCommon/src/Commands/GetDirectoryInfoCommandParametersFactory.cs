/*
 * Builds GetDirectoryInfoCommandParameters by merging connection data through
 * CommandUtils.GetConnectionParameters and reading the location and id from the user parameters.
 */
using Garvovex.Connectors.SDK.Common.Logging;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetDirectoryInfoCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connstring, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Merge connection string with connection string provided in user parameters + try to fetch credentials
            var parameters = CommandUtils.GetConnectionParameters(connstring, userId, credentialsConnectionString, userParameters);
            // Location is the fourth user parameter and id the fifth. A missing entry or the
            // literal text "null" becomes an empty string, so [a, b, c, "/docs"] gives location
            // "/docs" and id "".
            var location = userParameters.Length > 3 && userParameters[3] != "null" ? userParameters[3] : string.Empty;
            var id = userParameters.Length > 4 && userParameters[4] != "null" ? userParameters[4] : string.Empty;
            SdkLogger.Debug("GetDirectoryInfoCommandParametersFactory.Create: location=" + location + ", id=" + id);
            return new GetDirectoryInfoCommandParameters(parameters.ConnectionString, parameters.UserId, parameters.CredentialsString, parameters.IsConnectionStringJson, location, id);
        }
    }
}
