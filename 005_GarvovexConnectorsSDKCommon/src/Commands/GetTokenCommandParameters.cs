using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Command parameters for get token command
    /// </summary>
    [DataContract]
    public class GetTokenCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// Initializes an instance of <see cref="Garvovex.Connectors.SDK.Common.Commands.GetTokenCommandParameters"/>
        /// </summary>
        /// <param name="connectionStringJson">Connection string as JSON</param>
        /// <param name="userId">User Id</param>
        /// <param name="credentialsConnectionString">Credentials connection string</param>
        /// <param name="pinValue">Oauth PIN/Code value</param>
        public GetTokenCommandParameters(
            string connectionStringJson,
            string userId,
            string credentialsConnectionString,
            string pinValue
        )
            : base(connectionStringJson, userId, credentialsConnectionString)
        {
            // Empty when no PIN or code was supplied; the factory never passes null here.
            this.PinValue = pinValue;
        }

        /// <summary>
        /// Oauth PIN/Code value
        /// </summary>
        [DataMember(Name = "pinValue")]
        public string PinValue { get; private set; }
    }
}
