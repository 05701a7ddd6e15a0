namespace Garvovex.Connectors.SDK.Common.Commands
{
    using System.Runtime.Serialization;
    using Garvovex.Connectors.SDK.Common.DataContracts;
    using Garvovex.Connectors.SDK.Common.Factories;

    /// <summary>
    /// Creates the <see cref="GetConnectionStringCommandParameters"/> from the request parameters.
    /// </summary>
    public class GetConnectionStringCommandParametersFactory : ICommandParametersFactory
    {
        /// <summary>
        /// Creates the command parameters from the user parameters: the connection string, the user id,
        /// the credentials and optionally whether the credentials are to be separated.
        /// </summary>
        /// <param name="connectionString">The connection string of the request (not used).</param>
        /// <param name="userId">The user id of the request (not used).</param>
        /// <param name="credentialsConnectionString">The credentials connection string of the request (not used).</param>
        /// <param name="userParameters">The user parameters.</param>
        /// <returns>The command parameters.</returns>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // The user parameters are positional: connection string JSON, user id, credentials,
            // and an optional separate-credentials flag. The request's own values are ignored, so
            // at least three entries are expected.
            string connectionStringJson = userParameters[0];
            string userIdParameter = userParameters[1];
            // The third parameter is converted into a credentials connection string before it is
            // stored.
            string credentials = CommandUtils.CreateCredentialsConnectionString(userParameters[2]);
            // Only the exact lowercase string "true" enables separation. "True", "1" or a missing
            // fourth value all give false.
            bool separateCredentials = userParameters.Length > 3 ? userParameters[3] == "true" : false;
            return new GetConnectionStringCommandParameters(connectionStringJson, userIdParameter, credentials, separateCredentials);
        }
    }

    /// <summary>
    /// A concrete type of <see cref="CommandParametersBase"/> for the get connection string command.
    /// </summary>
    /// <remarks>This command is used when the user first updates the connection dialog and proceeds to the next dialog.
    /// It provides an opportunity for the Data Connector to modify the connection string before saving it.</remarks>
    [DataContract]
    public class GetConnectionStringCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// Gets or sets a value indicating if the underlying \'userName\' and \'password\' values should be converted from the connectionstring,
        /// and placed into the underlying <see cref="CommandParametersBase.CredentialsConnectionString"/> and <see cref="CommandParametersBase.UserId"/> values.
        /// </summary>
        public bool SeparateCredentials { get; set; }

        public GetConnectionStringCommandParameters(string connectionStringJson, string userId, string credentialsConnectionString, bool separateCredentials) :
            base(connectionStringJson, userId, credentialsConnectionString)
        {
            // SeparateCredentials has a public setter, so it can still be changed after
            // construction.
            this.SeparateCredentials = separateCredentials;
        }
    }
}
