/*
 * Request parameters for the connector capabilities command, holding only the connection string,
 * user id and credentials connection string kept by the base class.
 */
using System.Runtime.Serialization;
using System.Web.UI;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    public class GetConnectorCapabilitiesCommandParameters : CommandParametersBase
    {
        public GetConnectorCapabilitiesCommandParameters(string connectionString, string userId, 
            string credentialsConnectionString)
            : base(connectionString, userId, credentialsConnectionString)
        {
        }
    }
}
