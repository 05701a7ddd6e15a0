using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Windows.Models;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    /// <summary>
    /// Interface implemented by specific editor controllers.
    /// </summary>
    public interface IEditorController
    {
        /// <summary>
        /// Informs the editor controller of available editing models.
        /// </summary>
        /// <param name="propertyModels">The list of invisible property models which might be edited.</param>
        void UpdatePropertyModels(IEnumerable<PropertyModel> propertyModels);

        /// <summary>
        /// Evaluates changes made to a editing model and decides how these changes are propagated to other editing models.
        /// </summary>
        /// <param name="propertyModels">The list of invisible property models which might be edited.</param>
        /// <param name="propertyModel">The edited property model for which a property update is evaluated.</param>
        /// <param name="changedPropertyModel">The edited property model whose property change caused the evaluation to be triggered.</param>
        List<PropertyUpdateInfo> EvaluatePropertyChange(IEnumerable<PropertyModel> propertyModels, PropertyModel propertyModel, PropertyModel changedPropertyModel = null);

        /// <summary>
        /// Performs property updates on editing models and their underlying properties.
        /// </summary>
        /// <param name="propertyUpdateInfoList">The property updates to perform.</param>
        void ApplyPropertyUpdates(List<PropertyUpdateInfo> propertyUpdateInfoList);

        /// <summary>
        /// Executes a command on the connector editing dialog.
        /// </summary>
        /// <param name="commandId">The identifier of the command to execute.</param>
        /// <param name="parameters">The parameters of the command to execute.</param>
        /// <param name="userNotificationInfo">The user notification to present to the user after executing the command.</param>
        /// <returns>List of property updates to be applied as a result of executing a command.</returns>
        List<PropertyUpdateInfo> ExecuteCommand(string commandId, IExecuteCommandParameters parameters, out IUserNotificationInfo userNotificationInfo);
    }
}
