/*
 * Returns the selectable values for one property. Execute builds ConnectionProperties and turns
 * the select properties into a CustomParametersDictionary. It then asks the metadata service for
 * items by property name and optional table key, passing the command context along. The response
 * carries the items as an array plus the default value.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetInputOptionsCommand : IConnectorCommand
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;

        public GetInputOptionsCommand(ISourceMetadataService metadataService, IConnectionPropertiesFactory connectionPropertiesFactory, IConnectorMetadataService connectorMetadataService)
        {
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute(ICommandContext context, ICommandRequestParameters requestParameters)
        {
            GetInputOptionsCommandParameters getInputOptionsCommandParameters = requestParameters as GetInputOptionsCommandParameters;
            var connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(getInputOptionsCommandParameters.ConnectionStringJson, 
                getInputOptionsCommandParameters.UserId, 
                getInputOptionsCommandParameters.CredentialsConnectionString);
            var customParametersDictionary = GetSelectParametersDictionary(getInputOptionsCommandParameters.SelectProperties);
            // TableKey is null when the request gave fewer than three user parameters, and the
            // service receives it as it is.
            ItemsData itemsData = this.metadataService.GetItemsByProperty(context, connectionProperties,
                customParametersDictionary, getInputOptionsCommandParameters.PropertyName,
                getInputOptionsCommandParameters.TableKey);
            // Both itemsData and its Items must be non-null, because Response calls ToArray on
            // Items.
            return new Response(itemsData.Items, itemsData.DefaultValue);
        }

        private CustomParametersDictionary GetSelectParametersDictionary(List<Property> selectProperties)
        {
            CustomParametersDictionary selectParameters = new CustomParametersDictionary();

            if (selectProperties != null)
            {
                // SafeAdd is used here instead of Add, so repeated property names are handled by
                // CustomParametersDictionary rather than by this loop. A null list gives an empty
                // dictionary.
                selectProperties.ForEach(property => selectParameters.SafeAdd(property.Name, property.Value));
            }

            return selectParameters;
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// The items are copied into a new array. DefaultValue is stored as given and may be
            /// null.
            /// </summary>
            public Response(IEnumerable<NameValuePair> items, string defaultValue)
            {
                Items = items.ToArray();
                DefaultValue = defaultValue;
                Success = true;
            }

            [DataMember(Name = "items")]
            internal NameValuePair[] Items { get; set; }

            [DataMember(Name = "defaultValue")]
            internal string DefaultValue { get; set; }
        }
    }
}
