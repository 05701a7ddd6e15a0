/*
 * Returns the table properties that apply across a connection's tables. Execute turns the
 * request's select properties into a CustomParametersDictionary and builds ConnectionProperties
 * from the connection string, user id and credentials. It passes both to the metadata service's
 * GetGlobalTableProperties. The resulting properties are copied into an array and returned in a
 * success response.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetGlobalTablePropertiesCommand : IConnectorCommand
    {
        private readonly IConnectionPropertiesFactory _connectionPropertiesFactory;
        private readonly ISourceMetadataService _metadataService;

        public GetGlobalTablePropertiesCommand(ISourceMetadataService metadataService, IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            _connectionPropertiesFactory = connectionPropertiesFactory;
            _metadataService = metadataService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            GetGlobalTablePropertiesCommandParameters globalTablePropertiesCommandparameters = requestParameters as GetGlobalTablePropertiesCommandParameters;

            var customParametersDictionary = GetSelectParametersDictionary(globalTablePropertiesCommandparameters.SelectProperties);
            var connectionProperties = _connectionPropertiesFactory.CreateFromConnectionString(
                globalTablePropertiesCommandparameters.ConnectionStringJson,
                globalTablePropertiesCommandparameters.UserId,
                globalTablePropertiesCommandparameters.CredentialsConnectionString);

            return new Response(_metadataService.GetGlobalTableProperties(connectionProperties, customParametersDictionary));
        }

        /// <summary>
        /// Adds each select property by name and value, and a null list yields an empty dictionary.
        /// This method uses Add, whereas GetInputOptionsCommand uses SafeAdd for the same step.
        /// </summary>
        private CustomParametersDictionary GetSelectParametersDictionary(List<Property> selectProperties)
        {
            CustomParametersDictionary selectParameters = new CustomParametersDictionary();

            if (selectProperties != null)
            {
                selectProperties.ForEach(prop => selectParameters.Add(prop.Name, prop.Value));
            }

            return selectParameters;
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// ToArray evaluates the service's sequence once, here. A null sequence makes it throw
            /// an ArgumentNullException.
            /// </summary>
            public Response(IEnumerable<Property> properties)
            {
                GlobalTableProperties = properties.ToArray();
                Success = true;
            }

            [DataMember(Name = "globalTableProperties")]
            internal Property[] GlobalTableProperties { get; set; }
        }
    }
}
