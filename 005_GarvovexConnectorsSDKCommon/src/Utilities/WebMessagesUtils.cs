/*
 * Drops blank and whitespace-only lines and joins the rest with LF, so "a\r\n\r\nb" becomes
 * "a\nb".
 */
using System;
using System.Linq;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public static class WebMessagesUtils
    {
        public static string PrepareWebMessage(this string message)
        {
            return string.Join("\n", message.Split('\n', '\r').Where(line => !string.IsNullOrWhiteSpace(line)).ToArray());
        }
    }
}
