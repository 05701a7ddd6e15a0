using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.DataContracts;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Factories;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Command implementation for retrieving the necesary information for the Select flow
    /// </summary>
    public class GetSelectInfoCommand : IConnectorCommand
    {
        #region Fields

        private readonly IConnectorMetadataService connectorMetadataService;

        /// <summary>
        /// Query builder service instance
        /// </summary>
        private readonly IQueryBuilderService queryBuilderService;

        /// <summary>
        /// Connection properties factory instance
        /// </summary>
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        /// <summary>
        /// Metadata overrider for GetSelectInfoCommand.
        /// </summary>
        private readonly ISelectPropertiesOverrider _selectPropertiesOverrider;

        #endregion

        #region IConnectorCommand Methods

        public GetSelectInfoCommand(IConnectorMetadataService connectorMetadataService, IQueryBuilderService queryBuilderService, IConnectionPropertiesFactory connectionPropertiesFactory, ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            this.connectorMetadataService = connectorMetadataService;
            this.queryBuilderService      = queryBuilderService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this._selectPropertiesOverrider = selectPropertiesOverrider;
        }

        /// <summary>
        /// Executes the selected command for the connection settings in the parameters
        /// </summary>
        /// <returns>GetSelectInfoCommand with the command response or message if error.</returns>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var parameters = requestParameters as GetSelectInfoCommandParameters;
            var properties = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);

            // variable to hold the configuration Id. This will be used to be able to customize
            // the metadatacommand (selectmetadata = propertiesSetId)
            string configurationType = null;

            // Get the constigurationType propertySetId to create the select prerequisite command
            // if the connection information is found
            var configIdPropertySetId = connectorMetadataService.GetSourceConfigurationSetId();
            // Without a configured set id the configuration type stays null and the lookups below
            // run with a null type.
            if (configIdPropertySetId != null)
            {
                // A property value that is not a string also leaves the configuration type null.
                configurationType = properties.GetConnectionProperty(configIdPropertySetId).Value as string;
            }

            // this will get us all the information we need when creating a select properties
            // page to be displayed to the user to capture some information required to connect
            // to retrieve the metadata.

            // This prepares the selection prerequisite command.

            SelectPrerequisiteType prerequisiteType;
            var requiredProperties = connectorMetadataService.GetRequiredSelectProperties(configurationType, out prerequisiteType);
            var sourceConfiguration = connectorMetadataService.GetSourceConfiguration(configurationType);
            var showScriptControls = connectorMetadataService.GetSourceConfigurationSelectionControlOptions(configurationType);            

            // The overrider may change the required properties using the live connection, so it
            // must run before they are copied into the response.
            _selectPropertiesOverrider.Override(requiredProperties, properties);

            bool showIncludeLoad = queryBuilderService.ShowIncludeLoadStatement(properties);
            bool customLoadStatement = queryBuilderService.GeneratesCustomLoadStatement(properties);
            bool loadStatementDefault = queryBuilderService.IncludeLoadStatementDefault(properties);

            // sourceConfiguration is dereferenced without a check, so a lookup that returns null
            // throws here.
            return new Response(requiredProperties, sourceConfiguration.SelectScriptCommands, showIncludeLoad, loadStatementDefault, customLoadStatement, showScriptControls);
        }

        #endregion

        #region Constructors

        [DataContract]
        internal class Response : DataContractResponse
        {
            #region Constructors

            /// <summary>
            /// initializes the GetSelectInfoCommand Response with a a list of properties, metadata commands 
            /// and the include load flags.
            /// </summary>
            /// <param name="properties">list of properties needed by the metadata commands to filter the metadata</param>
            /// <param name="commands"> list of available metadata commands</param>
            /// <param name="showIncludeLoadStatement">flag to determine if the include load statement option is shown.</param>
            public Response(IEnumerable<Property> properties, List<CommandInfo> commands, bool showIncludeLoadStatement, bool precedingLoad, bool generatesCustomLoadStatement, IEnumerable<NameValuePair> selectControlOptions = null)
            {
                this.Properties = new List<Property>(properties);
                // A missing control option list is sent as an empty list, never null.
                this.SelectControlOptions = new List<NameValuePair>(selectControlOptions ?? new List<NameValuePair>());
                SelectScriptCommands = commands;
                ShowIncludeLoadStatement = showIncludeLoadStatement;
                PrecedingLoad = precedingLoad;
                GeneratesCustomLoadStatement = generatesCustomLoadStatement;
                Success = true;
            }

            #endregion

            [DataMember(Name = "properties")]
            public List<Property> Properties { get; internal set; }

            [DataMember(Name = "selectControlOptions")]
            public List<NameValuePair> SelectControlOptions { get; internal set; }

            [DataMember(Name = "selectScriptCommands")]
            public List<CommandInfo> SelectScriptCommands { get; internal set; }

            [DataMember(Name = "showIncludeLoadStatement")]
            public bool ShowIncludeLoadStatement { get; internal set; }

            [DataMember(Name = "precedingLoad")]
            public bool PrecedingLoad { get; internal set; }

            [DataMember(Name = "generatesCustomLoadStatement")]
            public bool GeneratesCustomLoadStatement { get; internal set; }


        }

        #endregion
    }
}
