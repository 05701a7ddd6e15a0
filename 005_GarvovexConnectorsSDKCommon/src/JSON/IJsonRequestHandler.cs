using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Commands;

namespace Garvovex.Connectors.SDK.Common.JSON
{
    /// <summary>
    /// Provides a JSON request handler interface
    /// </summary>
    public interface IJsonRequestHandler
    {
        /// <summary>
        /// Handle the JSON request
        /// </summary>
        /// <param name="method">Method to be performed</param>
        /// <param name="connectionString">Connection string to be used</param>
        /// <param name="userId">User id</param>
        /// <param name="password">Password to be used</param>
        /// <param name="parameters">Additional parameters</param>
        /// <param name="callContext">Execution context to run the commands</param>
        /// <returns>DataContractResponse</returns>
        DataContractResponse HandleJsonRequest(string method, string connectionString, string userId, string password, string[] parameters, EngineCallContext callContext);

        /// <summary>
        /// Get the command for the given command name
        /// </summary>
        /// <param name="commandName">Command name.</param>
        /// <returns>CommandRegistration</returns>
        CommandRegistration GetCommand(string commandName);
    }
}
