using Autofac;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.Utilities;
using System;
using System.Security.Policy;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    /// <summary>
    /// Class to resolve the FileHostingProviders implemented in a data connector
    /// </summary>
    public class FileHostingProviderResolver
    {
        private IContainer container;
        private IConnectionPropertiesFactory connectionPropertiesFactory;

        /// <summary>
        /// Providers are found by key in this Autofac container. The properties factory is stored
        /// but not used by the methods here.
        /// </summary>
        public FileHostingProviderResolver(IContainer container, IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            this.container = container;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        /// <summary>
        /// This method checks if the provided sourceId corresponds to a registeres provider in the IoC container
        /// </summary>
        /// <param name="sourceId"></param>
        public bool IsFileHostingProvider(string sourceId)
        {
            // The key is the sourceId and is compared as an Autofac service key, so case matters.
            return container.IsRegisteredWithKey<IFileHostingProviderSource>(sourceId);
        }

        /// <summary>
        /// This method checks if a provider is registered with the provided name in the IoC container and returns it.
        /// This method should be called only after calling IsFileHostingProvider() method that confirms the sourceId is a registered provider
        /// </summary>
        /// <param name="sourceId"></param>
        /// <returns>The registered source that implements the <see cref="IFileHostingProviderSource"/> interface</returns>
        public IFileHostingProviderSource GetProvider(string sourceId)
        {
            if (!container.IsRegisteredWithKey<IFileHostingProviderSource>(sourceId))
            {
                // Throws ApplicationException rather than returning null, so an unknown id cannot
                // be resolved without a prior check.
                throw new ApplicationException(string.Format("The source '{0}' is not a registered file hosting provider", sourceId));
            }
            
            // The instance lifetime follows the registration, so this may return a shared or a new
            // provider on each call.
            return container.ResolveKeyed<IFileHostingProviderSource>(sourceId);
        }
    }
}
