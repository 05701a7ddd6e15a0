/*
 * Dispatches an editor command to one of two injected editor controllers. It wraps the list of
 * property updates that controller returns, plus any user notification, in a serializable
 * response. Execute picks the controller from the request's controller type. The select controller
 * gets connection properties built from the connection string JSON, together with the secondary
 * parameter. Every other type goes to the connection controller, with properties parsed from the
 * secondary parameter alone. The nested Response marks every result as successful.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using log4net;
using Autofac.Features.AttributeFilters;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Utilities;
using Garvovex.Connectors.SDK.Common.Windows;
using Garvovex.Connectors.SDK.Common.Windows.Connection;
using Garvovex.Connectors.SDK.Common.Windows.Select;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class ExecuteCommandCommand : IConnectorCommand
    {
        #region Fields and Private Properties

        /// <summary>
        /// Resolved by Autofac under the key ConnectionEditorController; it handles every
        /// controller type other than select.
        /// </summary>
        private readonly IEditorController connectionEditorController;

        /// <summary>
        /// Resolved under the key SelectEditorController; it is used only when the controller type
        /// matches SelectControllerType.
        /// </summary>
        private readonly IEditorController selectEditorController;

        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        /// <summary>
        /// Compared case-insensitively, so "Select" or "SELECT" also route to the select
        /// controller.
        /// </summary>
        private const string SelectControllerType = "select";

        #endregion

        #region Constructor

        public ExecuteCommandCommand(IConnectionPropertiesFactory connectionPropertiesFactory,
                                     [KeyFilter("ConnectionEditorController")] IEditorController connectionEditorController,
                                     [KeyFilter("SelectEditorController")] IEditorController selectEditorController)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectionEditorController  = connectionEditorController;
            this.selectEditorController      = selectEditorController;
        }

        #endregion

        #region IConnectorCommand Methods

        /// <summary>
        /// Executes the configured command for the current connection settings
        /// </summary>
        /// <returns>The list of updated properties with their new values.</returns>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // Requires an ExecuteCommandCommandParameters instance; the as-cast gives null for any
            // other request type.
            var parameters = requestParameters as ExecuteCommandCommandParameters;

            // A null ControllerType does not match, so it falls through to the connection
            // controller.
            if (SelectControllerType.Equals(parameters.ControllerType, System.StringComparison.InvariantCultureIgnoreCase))
            {
                var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);
                return new Response(
                    selectEditorController.ExecuteCommand(
                        parameters.CommandId,
                        new SelectDialogCommandParameters(connectionProperties, parameters.SecondaryParameter),
                        out IUserNotificationInfo userNotify),
                    userNotify);
            }

            // On this path the connection properties come from the secondary parameter JSON, not
            // from ConnectionStringJson, which this branch does not read.
            var properties = connectionPropertiesFactory.CreateFromJson(parameters.SecondaryParameter, parameters.UserId, parameters.CredentialsConnectionString);

            return new Response(
                connectionEditorController.ExecuteCommand(
                    parameters.CommandId,
                    new ConnectionDialogCommandParameters(properties),
                        out IUserNotificationInfo userNotification),
                userNotification);
        }

        #endregion

        [DataContract]
        internal class Response : DataContractResponse
        {
            #region Constructors

            public Response(List<PropertyUpdateInfo> propertyUpdateInfoList, IUserNotificationInfo userNotificationInfo)
            {
                UpdateInfoList = propertyUpdateInfoList;
                // Only a concrete UserNotificationInfo survives the cast; any other
                // IUserNotificationInfo implementation leaves this member null in the serialized
                // output.
                UserNotificationInfo = userNotificationInfo as UserNotificationInfo;
                // RedirectURL, Message and DetailMessage are not set by this constructor.
                Success = true;
            }

            #endregion

            [DataMember(Name = "updateInfoList")]
            public List<PropertyUpdateInfo> UpdateInfoList { get; set; }

            [DataMember(Name = "userNotificationInfo")]
            public UserNotificationInfo UserNotificationInfo { get; set; }

            [DataMember(Name = "redirectURL")]
            public string RedirectURL { get; set; }

            [DataMember(Name = "message")]
            public string Message { get; set; }

            [DataMember(Name = "detailMessage")]
            public string DetailMessage { get; set; }
        }
    }
}
