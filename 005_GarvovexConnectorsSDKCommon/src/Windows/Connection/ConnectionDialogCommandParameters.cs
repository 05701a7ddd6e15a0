using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Windows.Models;

namespace Garvovex.Connectors.SDK.Common.Windows.Connection
{
    /// <summary>
    /// Connection Dialog command parameter.
    /// </summary>
    public class ConnectionDialogCommandParameters : IExecuteCommandParameters
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionDialogCommandParameters"/> class.
        /// </summary>
        /// <param name="properties">The connection properties.</param>
        public ConnectionDialogCommandParameters(IConnectionProperties properties)
        {
            // Stored as given; null is not rejected here. The setter is private, so the reference
            // cannot be replaced after construction.
            Properties = properties;
        }

        /// <summary>
        /// Gets the connection properties.
        /// </summary>
        /// <value>
        /// The connection properties.
        /// </value>
        public IConnectionProperties Properties { get; private set; }
    }
}
