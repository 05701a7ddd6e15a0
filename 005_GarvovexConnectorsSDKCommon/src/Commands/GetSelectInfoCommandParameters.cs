using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Parameters to retieve the needed information for the select flow
    /// </summary>
    /// <seealso cref="Garvovex.Connectors.SDK.Common.Commands.ICommandRequestParameters"/>
    [DataContract]
    public class GetSelectInfoCommandParameters : CommandParametersBase
    {
        #region Constructors

        /// <summary>
        /// Initializes GetSelectInfoCommandParameters with the given connection configuration
        /// </summary>
        /// <param name="connectionStringJson">A json string containig the connection configuration</param>
        /// <param name="userId">Current user identifier </param>
        public GetSelectInfoCommandParameters(string connectionStringJson, string userId, string credentialsConnectionString)
            : base(connectionStringJson, userId, credentialsConnectionString)
        {
        }

        #endregion
    }
}
