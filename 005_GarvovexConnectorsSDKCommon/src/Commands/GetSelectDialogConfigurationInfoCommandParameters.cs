/*
 * Carries the connection string, user id and credentials connection string for the select dialog
 * configuration request, and adds nothing to its base class.
 */
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    public class GetSelectDialogConfigurationInfoCommandParameters : CommandParametersBase
    {
        public GetSelectDialogConfigurationInfoCommandParameters(string connectionString, string userId, string credentialsConnectionString) 
            : base(connectionString, userId, credentialsConnectionString)
        {
        }
    }
}
