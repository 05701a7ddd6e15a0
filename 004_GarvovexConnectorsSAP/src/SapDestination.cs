/*
 * Supplies SAP NCo with connection parameters for a single destination under a fixed name.
 * AddOrEditDestination stores the parameters, forces their NAME entry and raises
 * ConfigurationChanged with CHANGED when replacing an existing entry. RemoveDestination raises
 * DELETED. Every GetParameters call returns that one entry, or null before one has been added.
 */
using System.Collections.Generic;
using SAP.Middleware.Connector;

namespace Garvovex.Connectors.SAP {
    
    internal class SapDestination : IDestinationConfiguration {
        private readonly Dictionary<string, RfcConfigParameters> _availableDestinations;
        private const string DestinationName = "DefaultDestination";

        public SapDestination() {
            _availableDestinations = new Dictionary<string, RfcConfigParameters>();
        }
        
        #region IDestinationConfiguration implementation
        public RfcConfigParameters GetParameters(string name) {
            return GetParameters();
        }
        #pragma warning disable 0067
        public event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
        #pragma warning restore 0067

        /// <summary>
        /// Returning true tells RfcDestinationManager that this provider raises
        /// ConfigurationChanged.
        /// </summary>
        public bool ChangeEventsSupported()
        {
            return true;
        }
        #endregion
        
        // Custom, non interface methods:
        public RfcConfigParameters GetParameters() {
            _availableDestinations.TryGetValue(DestinationName, out RfcConfigParameters parms);
            return parms;
        }

        public RfcDestination GetDestination()
        {
            return RfcDestinationManager.GetDestination(DestinationName);
        }

        public void AddOrEditDestination(RfcConfigParameters parameters) {
            // Overwrites NAME on the caller's object, so the stored parameters always carry the
            // fixed destination name.
            parameters["NAME"] = DestinationName;
            if (_availableDestinations.ContainsKey(DestinationName)) {
                // CHANGED is raised before the new parameters are stored, and only when an entry
                // already existed; a first add raises no event.
                if (ConfigurationChanged != null) {
                    var eventargs = new RfcConfigurationEventArgs(RfcConfigParameters.EventType.CHANGED, parameters);
                    ConfigurationChanged(DestinationName, eventargs);
                }
            }
            _availableDestinations[DestinationName] = parameters;
        }

        public bool RemoveDestination() {
            if (!_availableDestinations.Remove(DestinationName)) {
                return false;
            }

            ConfigurationChanged?.Invoke(DestinationName, new RfcConfigurationEventArgs(RfcConfigParameters.EventType.DELETED));
            return true;
        }
    }
}
