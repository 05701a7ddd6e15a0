/*
 * Handles the populateLanguages editor command by testing a new SapExtractorConnection with the
 * dialog's current properties, fetching the language list and returning it as a select-list update
 * for logonlanguage. Any other command id yields an empty list and no notification.
 */
using System.Collections.Generic;
using System.Linq;

using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Windows;

namespace Garvovex.Connectors.Extractor
{
    public class CustomConnectionEditController : DefaultEditorController
    {
        public override List<PropertyUpdateInfo> ExecuteCommand(string commandId, IExecuteCommandParameters parameters, out Garvovex.Connectors.SDK.Common.Metadata.IUserNotificationInfo userNotificationInfo)
        {
            var propertyUpdatesList = new List<PropertyUpdateInfo>();
            userNotificationInfo = null;
            if (commandId == "populateLanguages")
            {
                // Any exception from the test or the lookup propagates to the caller.
                SapExtractorConnection connection = new SapExtractorConnection(null);
                connection.SapTestConnection(parameters.Properties);
                // Each pair is rebuilt with Value and Name swapped before becoming a select
                // option.
                var langOptions = connection.GetLanguagesAndExtractors(parameters.Properties, 1).Select(pair => new NameValuePair(pair.Value, pair.Name));
                propertyUpdatesList.Add(PropertyUpdateInfoFactory.CreateSelectListUpdate("logonlanguage", langOptions.ToList()));
            }
            return propertyUpdatesList;
        }
    }
}
