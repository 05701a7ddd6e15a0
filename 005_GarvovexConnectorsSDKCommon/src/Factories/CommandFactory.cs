/*
 * Finds command registrations by name through the request handler from the Autofac container. The
 * handler is resolved on the first Get call only, then cached and reused for later lookups.
 */
using Autofac;
using Garvovex.Connectors.SDK.Common.JSON;

namespace Garvovex.Connectors.SDK.Common.Factories
{
    public class CommandFactory : ICommandFactory
    {
        private readonly IContainer container;
        private IJsonRequestHandler jsonRequestHandler = null;
        public CommandFactory(IContainer container)
        {
            this.container = container;
        }

        public CommandRegistration Get(string commandName)
        {
            if (jsonRequestHandler == null)
            {
                jsonRequestHandler = container.Resolve<IJsonRequestHandler>();
            }
            return jsonRequestHandler.GetCommand(commandName);
        }
    }
}
