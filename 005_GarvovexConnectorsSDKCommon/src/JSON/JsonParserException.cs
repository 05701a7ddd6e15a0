/*
 * Reports unparseable JSON as a user notification with no detail message, so the request handler
 * treats it as non-internal.
 */
using System;
using Garvovex.Connectors.SDK.Common.Commands;

namespace Garvovex.Connectors.SDK.Common.JSON
{
    public class JsonParserException : UserNotificationException
    {
        public JsonParserException(string message) : base(message, (string)null)
        {
        }
        public JsonParserException(string message, Exception innerException) : base(message, innerException, (string)null)
        {
        }
    }
}
