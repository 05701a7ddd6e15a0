using Garvovex.Connectors.SDK.Common.JSON;

namespace Garvovex.Connectors.SDK.Common.Factories
{
    /// <summary>
    /// Provides a factory for database access command and validation selection methods.
    /// </summary>
    public interface ICommandFactory
    {
        /// <summary>
        /// Construct an object with a map of parameters for an SDK method with command name
        /// </summary>
        /// <param name="commandName"><see cref="Garvovex.Connectors.SDK.Common.Commands.CommonCommandNames" /></param>
        /// <returns><see cref="CommandRegistration" /></returns>
        CommandRegistration Get(string commandName);
    }
}
