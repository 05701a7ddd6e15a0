using Garvovex.Connectors.SDK.Common.DataContracts;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Provides an interface to override select properties with connection properties.
    /// </summary>
    public interface ISelectPropertiesOverrider
    {
        /// <summary>
        /// Override the given properties.
        /// </summary>
        /// <param name="properties">Properties to override.</param>
        /// <param name="connectionProperties">Connection properties to override with.</param>
        void Override(IEnumerable<Property> properties, IConnectionProperties connectionProperties);
    }
}
