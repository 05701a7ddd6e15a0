using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    // No Connection needed for these commands
    [DataContract]
    public class GetConnectorCapabilitiesCommandParameters : CommandParametersNoConnectionBase
    {
    }
}
