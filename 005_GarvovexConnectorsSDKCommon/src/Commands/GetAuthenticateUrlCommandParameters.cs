using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Parameters for the GetAuthenticateUrlCommand.
    ///
    /// ConnectionStringJson holds base64 encoded JSON in the format {"configsetid":{"propertyname":"propertyvalue"}}
    /// </summary>
    [DataContract]
    public class GetAuthenticateUrlCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// The connection string is passed on as JSON for CreateFromJson in
        /// GetAuthenticateUrlCommandBase.
        /// </summary>
        public GetAuthenticateUrlCommandParameters(string connectionStringJson, string userId, string credentialsConnectionString) : base(connectionStringJson, userId, credentialsConnectionString)
        {
        }
    }
}
