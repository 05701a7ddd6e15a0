using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// Connector capabilities. Defines additional behaviors of a connector. Keys are names of capabilities and values represent capability versions. 
    /// </summary>
    [Serializable]
    [DataContract]
    public class ConnectorCapabilities : Dictionary<string, int>
    {
        /// <summary>
        /// Adds the capability or overwrites its version, so setting an existing name does not
        /// throw the way Add would.
        /// </summary>
        public void Set(string capabilityName, int version)
        {
            this[capabilityName] = version;
        }

        public bool HasCapability(string capabilityName)
        {
            return ContainsKey(capabilityName);
        }

        /// <summary>
        /// Returns null when the capability is absent, so callers can tell a missing capability
        /// from one at version zero.
        /// </summary>
        public int? GetCapabilityVersion(string capabilityName)
        {
            if (!ContainsKey(capabilityName))
            {
                return null;
            }

            return this[capabilityName];
        }
    }
}
