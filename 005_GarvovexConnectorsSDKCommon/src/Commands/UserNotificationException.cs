using System;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Exception to be used when a message is to be shown to the end user in edge connector(Garvovex Sense Desktop), or error message in cloud connectors(SaaS)
    /// For cloud connector, the Message is shown as a caption with warning notification
    /// For edge connector, the Message is shown as a caption with warning notification
    /// and DetailMessage is shown as detailed warning discription in a popup window.
    /// </summary>
    public class UserNotificationException : Exception
    {
        public string DetailMessage { get; }

        /// <summary>
        /// DetailMessage is optional and stays null when it is not given.
        /// </summary>
        public UserNotificationException(string message, string detailMessage = null) : base(message)
        {
            this.DetailMessage = detailMessage;
        }

        /// <summary>
        /// Keeps the underlying exception as InnerException while still giving a message meant for
        /// the user.
        /// </summary>
        public UserNotificationException(string message, Exception innerException, string detailMessage = null) : base(message, innerException)
        {
            this.DetailMessage = detailMessage;
        }
    }
}
