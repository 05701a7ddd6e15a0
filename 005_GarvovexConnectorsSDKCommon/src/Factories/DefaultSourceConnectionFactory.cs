/*
 * Builds source connections by resolving ISourceConnection from the Autofac container with the
 * given properties.
 */
using Autofac;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.SDK.Common.Factories
{
    public class DefaultSourceConnectionFactory : ISourceConnectionFactory
    {
        private readonly IContainer container;
        public DefaultSourceConnectionFactory(IContainer container)
        {
            this.container = container;
        }

        public ISourceConnection Create(IConnectionProperties connectionProperties)
        {
            // Autofac binds this by name, so it must match the constructor parameter name of the
            // registered implementation.
            var parm = new NamedParameter("connectionProperties", connectionProperties);
            return container.Resolve<ISourceConnection>(parm);
        }
    }
}
