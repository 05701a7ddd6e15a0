/*
 * Answers three editor commands by id. populate_logical_systems_command tests a new connection and
 * fills the logicalsystem and language select lists; populate_logicalsystems_command only tests
 * the connection; validateCommand returns a fixed notification without contacting the server.
 * Unknown ids return an empty update list, and errors from the connection calls propagate.
 */
using System.Collections.Generic;
using System.Linq;

using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Windows;

namespace Garvovex.Connectors.Extractor
{
    public class CustomSelectEditController : DefaultEditorController
    {
        public override List<PropertyUpdateInfo> ExecuteCommand(string commandId, IExecuteCommandParameters parameters, out Garvovex.Connectors.SDK.Common.Metadata.IUserNotificationInfo userNotificationInfo)
        {
            var propertyUpdatesList = new List<PropertyUpdateInfo>();
            userNotificationInfo = null;
            if (commandId == "populate_logical_systems_command")
            {
                SapExtractorConnection connection = new SapExtractorConnection(null);
                connection.SapTestConnection(parameters.Properties);
                // The list from argument 0 fills logicalsystem unchanged, while the argument-1
                // list has each pair's Name and Value swapped before filling language.
                var logSysOptions = connection.GetLanguagesAndExtractors(parameters.Properties, 0);
                var langOptions = connection.GetLanguagesAndExtractors(parameters.Properties, 1).Select(pair => new NameValuePair(pair.Value, pair.Name));
                // Sets this command's own isEnabled attribute to false in the returned updates.
                propertyUpdatesList.Add(PropertyUpdateInfoFactory.CreateBooleanAttributeUpdate("populate_logical_systems_command", "isEnabled", false));
                propertyUpdatesList.Add(PropertyUpdateInfoFactory.CreateSelectListUpdate("logicalsystem", logSysOptions.ToList()));
                propertyUpdatesList.Add(PropertyUpdateInfoFactory.CreateSelectListUpdate("language", langOptions.ToList()));
            }
            else if (commandId == "populate_logicalsystems_command")
            {
                // Only the connection test runs; on success the command returns no updates.
                SapExtractorConnection connection = new SapExtractorConnection(null);
                connection.SapTestConnection(parameters.Properties);
            }
            else if (commandId == "validateCommand")
            {
                // No server call is made; the same text is returned for any input.
                userNotificationInfo = new Garvovex.Connectors.SDK.Common.DataContracts.UserNotificationInfo("Validated", "This select statement has been validated.");
            }
            return propertyUpdatesList;
        }
    }
}
