/*
 * Reports what the connector can do. Execute builds ConnectionProperties from the request's
 * connection string, user id and credentials. It asks the metadata service for capabilities only
 * when that service also implements IConnectorCapabilitiesInfo, and otherwise answers with a new
 * default ConnectorCapabilities. In both cases the response is marked successful.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetConnectorCapabilitiesCommand : IConnectorCommand
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ISourceMetadataService sourceMetadataService;

        public GetConnectorCapabilitiesCommand(IConnectionPropertiesFactory connectionPropertiesFactory, ISourceMetadataService sourceMetadataService)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceMetadataService = sourceMetadataService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var getConnectorCapabilitiesCommandParameters = requestParameters as GetConnectorCapabilitiesCommandParameters;
            // The optional interface is probed with as, so a metadata service without it is not an
            // error and simply leads to default capabilities.
            var connectorCapabilitiesInfo = this.sourceMetadataService as IConnectorCapabilitiesInfo;
            var properties = this.connectionPropertiesFactory.CreateFromConnectionString(getConnectorCapabilitiesCommandParameters.ConnectionStringJson, getConnectorCapabilitiesCommandParameters.UserId, getConnectorCapabilitiesCommandParameters.CredentialsConnectionString);
            var capabilities = connectorCapabilitiesInfo != null ? connectorCapabilitiesInfo.GetCapabilities(properties) : new ConnectorCapabilities();

            return new Response(capabilities);
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            /// <summary>
            /// Success is always true, since this constructor has no failure path.
            /// </summary>
            public Response(ConnectorCapabilities capabilities)
            {
                this.Capabilities = capabilities;
                this.Success = true;
            }

            [DataMember(Name = "capabilities")]
            internal ConnectorCapabilities Capabilities { get; set; }
        }
    }
}
