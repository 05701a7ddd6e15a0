/*
 * Holds where the connector is running; a new instance reports Unknown until a location is
 * assigned.
 */
namespace Garvovex.Connectors.SDK.Common.Services
{
    public class ConnectorEnvironmentInfo
    {
        public ConnectorExecutingLocation ExecutingLocation { get; set; }

        public ConnectorEnvironmentInfo()
        {
            this.ExecutingLocation = ConnectorExecutingLocation.Unknown;
        }
    }
}
