/*
 * Builds GetGlobalTablePropertiesCommandParameters and passes the connection arguments through
 * unchanged.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetGlobalTablePropertiesCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // CommandUtils.GetConnectionPropertiesFromUserParameters extracts the select
            // properties from the user parameters, given the index 2. A null result becomes an
            // empty list in the parameters constructor.
            List<Property> selectProperties = CommandUtils.GetConnectionPropertiesFromUserParameters(userParameters, 2);
            return new GetGlobalTablePropertiesCommandParameters(connectionString, userId, credentialsConnectionString, selectProperties);
        }
    }
}
