using Autofac;
using System;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    /// <summary>
    /// Class to resolve the file storage providers implemented in a data connector
    /// </summary>
    public class FileStorageProviderResolver
    {
        private IContainer container;

        /// <summary>
        /// Keyed IFileStorageProvider registrations must already be in the container, since this
        /// class only reads it.
        /// </summary>
        public FileStorageProviderResolver(IContainer container) 
        {
            this.container = container;
        }

        /// <summary>
        /// This method checks if the provided sourceId corresponds to a registeres provider in the IoC container
        /// </summary>
        /// <param name="sourceId">The name of the registered source</param>
        /// <returns>A boolean value indicating if the spurceId matched a registered provider name in the IoC container</returns>
        public bool IsFileStorageProvider(string sourceId)
        {
            // Returns false for any key without a keyed registration, including keys registered
            // only for the hosting provider interface.
            return container.IsRegisteredWithKey<IFileStorageProvider>(sourceId);
        }

        /// <summary>
        /// This method checks if a provider is registered with the provided name in the IoC container and returns it.
        /// This method should be called only after calling IsFileStorageProvider() method that confirms the sourceId is a registered provider
        /// </summary>
        /// <param name="sourceId"></param>
        /// <returns>The registered source that implements the <see cref="IFileStorageProvider"/> interface</returns>
        public IFileStorageProvider GetProvider(string sourceId)
        {
            if (!container.IsRegisteredWithKey<IFileStorageProvider>(sourceId))
            {
                // Same guard as the hosting resolver, so the error text here tells a storage key
                // apart from a hosting key.
                throw new ApplicationException(string.Format("The source {0} is not a registered storage provider", sourceId));
            }

            // Each call resolves again, so callers should keep the instance if they need the same
            // provider.
            return container.ResolveKeyed<IFileStorageProvider>(sourceId);
        }
    }
}
