/*
 * Answers a request to re-evaluate one connection property after another property has changed.
 * Execute rebuilds the connection properties from the JSON, user id and credentials in the
 * request. It picks one of two keyed editor controllers from the request's controller type and
 * hands the work to EvaluateProperty. EvaluateProperty turns every property into an editing model
 * and remembers the two named ones. It then lets the controller refresh all models and asks it for
 * the update list, which Response carries back with Success set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Autofac.Features.AttributeFilters;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Windows;
using Garvovex.Connectors.SDK.Common.Windows.Models;
namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Command for evaluating the property state when another property has been changed.
    /// </summary>
    public class EvaluatePropertyChangeCommand : IConnectorCommand
    {
        #region Fields
        /// <summary>
        /// Turns the request's connection string JSON, user id and credentials into
        /// ConnectionProperties, whose PropertiesList feeds the evaluation.
        /// </summary>
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        /// <summary>
        /// Builds one editable PropertyModel per Property; the controllers read and change these
        /// models, not the raw properties.
        /// </summary>
        private readonly IPropertiesEditingAdapter propertiesEditingAdapter;
        /// <summary>
        /// Two IEditorController instances are injected, and Autofac's KeyFilter picks them by the
        /// keys ConnectionEditorController and SelectEditorController, so both keys must be
        /// registered for this command to resolve.
        /// </summary>
        private readonly IEditorController connectionEditorController;
        private readonly IEditorController selectEditorController;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes an instance of <see cref="Garvovex.Connectors.SDK.Common.Commands.EvaluatePropertyChangeCommand"/> class.
        /// </summary>
        /// <param name="connectionPropertiesFactory">Properties factory for connecton string</param>
        /// <param name="propertiesEditingAdapter">Adapter - maps properties to models and set them values</param>
        /// <param name="connectionEditorController">Controller for evaluating connection dialog related properties</param>
        /// <param name="selectEditorController">Controller for evaluation select dialog related properties</param>
        public EvaluatePropertyChangeCommand(
            IConnectionPropertiesFactory connectionPropertiesFactory,
            IPropertiesEditingAdapter propertiesEditingAdapter,
            [KeyFilter("ConnectionEditorController")] IEditorController connectionEditorController,
            [KeyFilter("SelectEditorController")] IEditorController selectEditorController)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.propertiesEditingAdapter = propertiesEditingAdapter;
            this.connectionEditorController = connectionEditorController;
            this.selectEditorController = selectEditorController;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Executes the command
        /// </summary>
        /// <param name="commandContext">Command context</param>
        /// <param name="requestParameters">Request parameters</param>
        /// <returns>Command response. If command fails <see cref="Garvovex.Connectors.SDK.Common.DataContracts.DataContractResponse.Success"/> should be set to false and <see cref="Garvovex.Connectors.SDK.Common.DataContracts.DataContractResponse.ErrorMessage"/></returns>
        public DataContractResponse Execute(
            ICommandContext commandContext,
            ICommandRequestParameters requestParameters
            )
        {
            // The request must be EvaluatePropertyChangeCommandParameters, since the members read
            // below exist only on that type.
            var inputRequestParameters = requestParameters as EvaluatePropertyChangeCommandParameters;

            var connectionProperties = connectionPropertiesFactory.CreateFromJson(inputRequestParameters.ConnectionStringJson, inputRequestParameters.UserId, inputRequestParameters.CredentialsConnectionString);
            // Only a controller type equal to "select" ignoring case, such as "Select" or
            // "SELECT", chooses the select controller; "connection", an empty string or null all
            // fall back to the connection controller, because Equals on the literal returns false
            // for null.
            return new Response(EvaluateProperty(
                inputRequestParameters.EvaluatingPropertyName, 
                inputRequestParameters.ChangedPropertyName,
                connectionProperties.PropertiesList,
                "select".Equals(inputRequestParameters.ControllerType, StringComparison.InvariantCultureIgnoreCase)?selectEditorController:connectionEditorController));
        }
        /// <summary>
        /// Returns the controller's update list for the evaluating property, given that the changed
        /// property changed; both names are matched against Property.Name with ordinal,
        /// case-sensitive equality.
        /// </summary>
        private List<PropertyUpdateInfo> EvaluateProperty(
            string evaluatingPropertyName,
            string changedPropertyName,
            IEnumerable<Property> properties,
            IEditorController editorController)
        {
            // These stay null when no property carries the matching name, and are then passed to
            // the controller as null.
            PropertyModel evaluatingPropertyModel = null;
            PropertyModel changedPropertyModel = null;

            // The lambda both builds each model and records the two named ones. ToList runs it
            // exactly once per property, so both controller calls get the same model instances and
            // the captured variables are already set before they are used.
            IEnumerable<PropertyModel> propertyModels = properties.Select(p =>
            {
                PropertyModel propertyModel = propertiesEditingAdapter.GetEditingModel(p, false);
                // With duplicate names the last match wins; when both names are equal, both
                // variables refer to the same model.
                if (p.Name == evaluatingPropertyName)
                {
                    evaluatingPropertyModel = propertyModel;
                }
                if (p.Name == changedPropertyName)
                {
                    changedPropertyModel = propertyModel;
                }
                return propertyModel;
            }).ToList();
            // Runs on the same list before EvaluatePropertyChange, so any state the controller
            // sets on the models here is in place when the evaluation runs.
            editorController.UpdatePropertyModels(propertyModels);
            return editorController.EvaluatePropertyChange(propertyModels, evaluatingPropertyModel, changedPropertyModel);
        }
        #endregion

        #region Classes
        /// <summary>
        /// JSON-serializable response
        /// </summary>
        [DataContract]
        internal class Response : DataContractResponse
        {
            /// <summary>
            /// Creates an instance of response
            /// </summary>
            /// <param name="propertyUpdateInfoList">Property update list returned after calling <see cref="EvaluatePropertyChangeCommand.Execute(ICommandContext, ICommandRequestParameters)"/></param>
            public Response(List<PropertyUpdateInfo> propertyUpdateInfoList)
            {
                // The list is stored as the controller returned it, and Success is set with no
                // condition.
                this.UpdateInfoList = propertyUpdateInfoList;
                this.Success = true;
            }
            /// <summary>
            /// Serialized under the key updateInfoList, which callers read to apply the property
            /// changes.
            /// </summary>
            [DataMember(Name = "updateInfoList")]
            public List<PropertyUpdateInfo> UpdateInfoList { get; set; }
        }
        #endregion
    }
}
