using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Builds select-info parameters from the connection settings alone; the user parameters are
    /// ignored.
    /// </summary>
    public class GetSelectInfoCommandParametersFactory : ICommandParametersFactory
    {
        #region ICommandParametersFactory Methods

        /// <summary>
        /// Creates an instance of GetSelectInfoCommandParameters for the specified connection settings
        /// </summary>
        /// <param name="connectionString"> Json - formatted string containing the current connection settings</param>
        /// <param name="userId"> Current user identifier </param>
        /// <param name="credentialsConnectionString">Json formatted string contining credentials connection settings </param>
        /// <param name="userParameters">User input parameters</param>
        /// <returns>GetSelectInfoCommandParameters with set values</returns>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            return new GetSelectInfoCommandParameters(connectionString, userId, credentialsConnectionString);
        }

        #endregion
    }
}
