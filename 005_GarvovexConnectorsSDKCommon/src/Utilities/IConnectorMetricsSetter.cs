using Garvovex.Connectors.Common;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    /// <summary>
    /// An internal interface used to allow only the in-process connector to set the connector metrics.
    /// </summary>
    internal interface IConnectorMetricsSetter
    {
        /// <summary>
        /// Internal visibility limits implementers and callers to this assembly and its friend
        /// assemblies.
        /// </summary>
        void SetMetrics(ConnectorMetrics connectorMetrics);
    }
}
