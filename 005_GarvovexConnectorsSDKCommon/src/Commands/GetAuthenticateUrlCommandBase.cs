/*
 * Base class for commands that return an authentication URL. Execute turns the JSON connection
 * string from GetAuthenticateUrlCommandParameters into ConnectionProperties. It then looks up the
 * connection property keyed by the connector's source configuration set id and passes that value
 * to the abstract GetUrl, or an empty string when no such property exists. The URL that subclasses
 * build comes back in a success response under the name url.
 */
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public abstract class GetAuthenticateUrlCommandBase : IConnectorCommand
    {
        protected readonly ISourceMetadataService metadataService;
        protected readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        protected readonly IConnectorMetadataService connectorMetadataService;

        public GetAuthenticateUrlCommandBase(ISourceMetadataService metadataService, IConnectionPropertiesFactory connectionPropertiesFactory, IConnectorMetadataService connectorMetadataService)
        {
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // With any other parameter type the as cast below yields null, and reading
            // ConnectionStringJson then throws a NullReferenceException.
            DebugHelper.Assert(requestParameters is GetAuthenticateUrlCommandParameters);
            var commandParameters = requestParameters as GetAuthenticateUrlCommandParameters;
            var connectionProperties = this.connectionPropertiesFactory.CreateFromJson(commandParameters.ConnectionStringJson, 
                                                                                        commandParameters.UserId, 
                                                                                        commandParameters.CredentialsConnectionString);

            string sourceConfigurationSetId = this.connectorMetadataService.GetSourceConfigurationSetId();
            // When GetConnectionProperty returns null, GetUrl receives an empty sourceId rather
            // than an error being raised.
            Property property = connectionProperties.GetConnectionProperty(sourceConfigurationSetId);
            var url = GetUrl(commandContext, property != null ? property.Value : string.Empty, connectionProperties);

            return new Response(url);
        }

        /// <summary>
        /// Subclasses build the URL from the context, the source id (which may be empty) and the
        /// full connection properties. The returned string is sent back as it is.
        /// </summary>
        public abstract string GetUrl(ICommandContext commandContext, string sourceId, ConnectionProperties properties);

        [DataContract]
        private class Response : DataContractResponse
        {
            public Response(string url)
            {
                Url = url;
                Success = true;
            }

            [DataMember(Name = "url")]
            internal string Url { get; set; }
        }
    }
}
