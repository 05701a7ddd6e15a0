using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Base class for JSON-serializable command parameters
    /// </summary>
    public class CommandParametersBase : ICommandRequestParameters
    {
        /// <summary>
        /// Initializes an instance of <see cref="Garvovex.Connectors.SDK.Common.Commands.CommandParametersBase"/>
        /// </summary>
        /// <param name="connectionStringJson">Connection string as JSON</param>
        /// <param name="userId">User Id</param>
        /// <param name="credentialsConnectionString">Credentials connection string</param>
        public CommandParametersBase(
            string connectionStringJson, 
            string userId, 
            string credentialsConnectionString
        )
        {
            // The values are kept as given, with no parsing or validation. Derived factories
            // decide whether the first value is raw or already JSON.
            this.ConnectionStringJson = connectionStringJson;
            this.UserId = userId;
            this.CredentialsConnectionString = credentialsConnectionString;
        }

        /// <summary>
        /// Connection string as JSON
        /// </summary>
        [DataMember(Name = "connectionStringJson")]
        public string ConnectionStringJson { get; private set; }

        /// <summary>
        /// User Id
        /// </summary>
        [DataMember(Name = "userId")]
        public string UserId { get; private set; }

        /// <summary>
        /// Credentials connection string
        /// </summary>
        [DataMember(Name = "credentialsConnectionString")]
        public string CredentialsConnectionString { get; private set; }
    }
}
