/*
 * Connection property validation error that is surfaced to the user through
 * UserNotificationException, optionally naming the property at fault.
 */
using Garvovex.Connectors.SDK.Common.Commands;
using System;

namespace Garvovex.Connectors.SDK.Common.Exceptions
{
    public class InvalidConnectionPropertiesException : UserNotificationException
    {
        /// <summary>
        /// Set only by the constructors that take propertyName, or later through the setter;
        /// otherwise it stays null. FileUploadProperty passes its own Name here.
        /// </summary>
        public string PropertyName { get; set; }
        public InvalidConnectionPropertiesException(string message) 
            : base(message)
        {
        }

        public InvalidConnectionPropertiesException(string propertyName, string message)
            : base(message)
        {
            this.PropertyName = propertyName;
        }

        public InvalidConnectionPropertiesException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public InvalidConnectionPropertiesException(string propertyName, string message, Exception innerException)
            : base(message, innerException)
        {
            this.PropertyName = propertyName;
        }
    }
}
