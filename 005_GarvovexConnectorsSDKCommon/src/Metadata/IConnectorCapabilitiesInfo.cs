using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Interface that provides the ability for connector capabilities metadata.
    /// </summary>
    public interface IConnectorCapabilitiesInfo
    {
        /// <summary>
        /// Get connector capabilities given the specified connection properties.
        /// </summary>
        /// <param name="connectionProperties">Connection properties to get capabilities for.  May be null.</param>
        /// <returns>ConnectorCapabilities.</returns>
        ConnectorCapabilities GetCapabilities(ConnectionProperties connectionProperties);
    }
}
