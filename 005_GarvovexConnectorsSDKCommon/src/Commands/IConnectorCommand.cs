namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Interface for command steps in a connector.  Implementing this interface will allow the step to be executed externally using a command name.
    /// </summary>
    public interface IConnectorCommand
    {
        /// <summary>
        /// Execute the command with the specified command context and request parameters.
        /// </summary>
        /// <param name="commandContext">ICommandContext.</param>
        /// <param name="parameters">ICommandRequestParameters.</param>
        /// <returns>DataContractResponse.</returns>
        DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters parameters);
    }
}
