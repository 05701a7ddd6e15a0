namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Class representing commands that want to implement converting arguments to <see cref="EvaluatePropertyChangeCommandParameters"/>
    /// </summary>
    public class EvaluatePropertyChangeCommandParametersFactory : ICommandParametersFactory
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
            // The position order is fixed: evaluating name, changed name, controller type, then
            // connection JSON. Fewer than four entries throw.
            var evaluatingPropertyName = userParameters[0];
            var changedPropertyName = userParameters[1];
            var controllerType = userParameters[2];
            var connectionStringJson = userParameters[3];
            return new EvaluatePropertyChangeCommandParameters(
                connectionStringJson,
                userId,
                credentialsConnectionString,
                evaluatingPropertyName,
                changedPropertyName,
                controllerType);
        }
    }
}
