/*
 * Creates session ids as new GUID strings and checks that a given id, once trimmed, parses as a
 * GUID.
 */
using System;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public static class SessionIdHelper
    {
        public static string Create()
        {
            return Guid.NewGuid().ToString();
        }

        public static void Validate(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                throw new ArgumentException($"sessionId is null or empty", nameof(sessionId));
            }

            //
            // Trim whitespace.
            sessionId = sessionId.Trim();

            if (!Guid.TryParse(sessionId, out _))
            {
                // Text that is only whitespace passes the empty check but trims to empty, so it
                // throws this InvalidOperationException rather than the ArgumentException above.
                throw new InvalidOperationException($"Invalid sessionId '{sessionId}'");
            }
        }
    }
}
