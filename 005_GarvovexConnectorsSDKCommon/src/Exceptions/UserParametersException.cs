using Garvovex.Connectors.SDK.Common.Commands;
using System;

namespace Garvovex.Connectors.SDK.Common.Exceptions
{
    /// <summary>
    /// Base exception for all exceptions thrown while processing extraction parameters received from ExecuteSQL (extract) invocation.  
    /// Cases where this exception can be thrown are identifiable cases of erroneous user input and thus the contents of Exception.Message is 
    /// expected to be suitable for surfacing directly to end user.
    /// </summary>
    public class UserParametersException : UserNotificationException
    {
        public UserParametersException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keep the message user-facing and put technical detail in the inner exception, since the
        /// message may be shown to the user as it is.
        /// </summary>
        public UserParametersException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
