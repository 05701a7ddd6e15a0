using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.SDK.Common.Factories
{
    /// <summary>
    /// Provides a factory for creating source connections.
    /// </summary>
    public interface ISourceConnectionFactory
    {
        /// <summary>
        /// Create the source connection object.
        /// </summary>
        /// <param name="connectionProperties">The connection properties to create the source connection with.</param>
        /// <returns>ISourceConnection</returns>
        ISourceConnection Create(IConnectionProperties connectionProperties);
    }
}
