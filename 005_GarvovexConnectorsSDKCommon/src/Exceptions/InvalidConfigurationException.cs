/*
 * Exception type for invalid configuration, with a message-only constructor and a
 * message-plus-inner-exception constructor that forward directly to Exception.
 */
using System;

namespace Garvovex.Connectors.SDK.Common.Exceptions
{
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message)
            : base(message)
        {
        }

        public InvalidConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
