namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Class representing commands that want to implement converting arguments to <see cref="ExecuteCommandCommandParameters"/>
    /// </summary>
    public class ExecuteCommandCommandParametersFactory : ICommandParametersFactory
    {
        /// <summary>
        /// Create command parameters based on arguments passed to the command
        /// </summary>
        /// <param name="connectionString">The Connections Settings information as retrieved from Set Script call</param>
        /// <param name="userId">The User ID for this command</param>
        /// <param name="credentialsConnectionString">The Connection Settings credentials as retrieved from Set Script call</param>
        /// <param name="userParameters">User Parameters passed with the command</param>
        /// <returns>Command parameters</returns>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Positions are fixed: command id, controller type, secondary parameter. Fewer than
            // three entries throw.
            var commandId = userParameters[0];
            var controllerType = userParameters[1];
            var secondaryParameter = userParameters[2];
            // The connection string is passed on raw here, not converted to JSON, unlike the token
            // factory.
            return new ExecuteCommandCommandParameters(
                connectionString,
                userId,
                credentialsConnectionString,
                commandId,
                controllerType,
                secondaryParameter);
        }
    }
}
