/*
 * An exception carrying per-property validation errors as name-value pairs, together with a
 * user-facing message. The base UserNotificationException receives only the message, so
 * DetailMessage stays null.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class TablePropertiesValidationException : UserNotificationException
    {
        public TablePropertiesValidationException(NameValuePair[] propertyValidationErrorsMap, string message) : base(message)
        {
            PropertyValidationErrorsMap = propertyValidationErrorsMap;
        }

        public NameValuePair[] PropertyValidationErrorsMap { get; private set; }
    }
}
