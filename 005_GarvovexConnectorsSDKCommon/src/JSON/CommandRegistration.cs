/*
 * Pairs a connector command with the factory that builds its parameters; the request handler keeps
 * one per command key and uses both.
 */
using Garvovex.Connectors.SDK.Common.Commands;

namespace Garvovex.Connectors.SDK.Common.JSON
{
    public class CommandRegistration
    {
        public CommandRegistration(IConnectorCommand cmd, ICommandParametersFactory fact)
        {
            Command = cmd;
            ParametersFactory = fact;
        }

        public ICommandParametersFactory ParametersFactory { get; internal set; }

        public IConnectorCommand Command { get; internal set; }
    }
}
