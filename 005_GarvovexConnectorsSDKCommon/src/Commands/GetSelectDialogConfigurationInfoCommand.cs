/*
 * Builds what a select dialog needs to show for one connector. It turns the request's connection
 * strings into connection properties, then uses their set key to ask the metadata service which
 * prerequisite fields apply and what titles and placeholders they carry. It also runs the
 * capabilities command with the same context and parameters to decide whether the table panel
 * appears. The result is a serializable response whose Success flag is set to true by its
 * constructor.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetSelectDialogConfigurationInfoCommand : IConnectorCommand
    {
        private readonly IConnectorMetadataService connectorMetadataService;

        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        private readonly GetConnectorCapabilitiesCommand getConnectorCapabilitiesCommand;

        public GetSelectDialogConfigurationInfoCommand(IConnectorMetadataService connectorMetadataService, IConnectionPropertiesFactory connectionPropertiesFactory, GetConnectorCapabilitiesCommand getConnectorCapabilitiesCommand)
        {
            this.connectorMetadataService = connectorMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.getConnectorCapabilitiesCommand = getConnectorCapabilitiesCommand;
        }

        /// <summary>
        /// The request parameters must be a GetSelectDialogConfigurationInfoCommandParameters,
        /// because the cast result is dereferenced at once to build the connection properties.
        /// </summary>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var parameters = requestParameters as GetSelectDialogConfigurationInfoCommandParameters;

            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);
            // Only the out value is used here. The method's return value is discarded, and the out
            // value alone decides which fields the dialog shows.
            connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out var requiredSelectPropertyType);

            // DatabaseAndOwner makes both the database and the owner fields visible, while
            // Database or Owner shows just one of them. Custom sets only isCustom, and any other
            // value leaves all three flags false.
            var isDatabaseVisible = requiredSelectPropertyType == SelectPrerequisiteType.Database || requiredSelectPropertyType == SelectPrerequisiteType.DatabaseAndOwner;
            var isOwnerVisible = requiredSelectPropertyType == SelectPrerequisiteType.Owner || requiredSelectPropertyType == SelectPrerequisiteType.DatabaseAndOwner;
            var isCustom = requiredSelectPropertyType == SelectPrerequisiteType.Custom;

            var sourceConfiguration = connectorMetadataService.GetSourceConfiguration(connectionProperties.SetKey);

            // The capabilities command gets the unchanged request, so it must accept these
            // parameters too. A response of any other type becomes null here.
            var capabilitiesResponse = getConnectorCapabilitiesCommand.Execute(commandContext, requestParameters) as GetConnectorCapabilitiesCommand.Response;
            // A null capabilities response hides the table panel instead of failing.
            var showTablePanel = capabilitiesResponse != null ? capabilitiesResponse.Capabilities.HasCapability("RowFilterRawCapability") : false;

            return new Response
            {
                IsDatabaseVisible = isDatabaseVisible,
                IsOwnerVisible = isOwnerVisible,
                IsCustom = isCustom,
                DatabaseTitle = sourceConfiguration.DatabaseTitle,
                DatabasePlaceholder = sourceConfiguration.DatabasePlaceholder,
                OwnerTitle = sourceConfiguration.OwnerTitle,
                OwnerPlaceholder = sourceConfiguration.OwnerPlaceholder,
                ShowTablePanel = showTablePanel
            };
        }

        /// <summary>
        /// Response is nested and private, so callers see only the DataContractResponse base. The
        /// DataMember names fix the camelCase keys in the serialized output.
        /// </summary>
        [DataContract]
        private class Response : DataContractResponse
        {
            public Response()
            {
                Success = true;
            }

            [DataMember(Name = "isDatabaseVisible")]
            public bool IsDatabaseVisible { get; set; }

            [DataMember(Name = "isOwnerVisible")]
            public bool IsOwnerVisible { get; set; }

            [DataMember(Name = "isCustom")]
            public bool IsCustom { get; set; }

            [DataMember(Name = "databaseTitle")]
            public string DatabaseTitle { get; internal set; }

            [DataMember(Name = "databasePlaceholder")]
            public string DatabasePlaceholder { get; internal set; }

            [DataMember(Name = "ownerTitle")]
            public string OwnerTitle { get; internal set; }

            [DataMember(Name = "ownerPlaceholder")]
            public string OwnerPlaceholder { get; internal set; }

            [DataMember(Name = "showTablePanel")]
            public bool ShowTablePanel { get; internal set; }
        }
    }
}
