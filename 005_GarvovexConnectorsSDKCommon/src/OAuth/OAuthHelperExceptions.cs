/*
 * Defines the exceptions the OAuth helper raises. OAuthParametersException adds the name of the
 * offending parameter to a user-parameters error. OAuthTokenException carries the parsed
 * token-server error so callers such as UpdateOAuthToken can rebuild messages from it.
 * OAuthEncryptionException wraps token encryption and decryption failures, keeping the original
 * error as the inner exception.
 */
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.Exceptions;

namespace Garvovex.Connectors.SDK.Common.OAuth
{
    public class OAuthParametersException : Garvovex.Connectors.SDK.Common.Exceptions.UserParametersException
    {
        public string ParameterName { get; set; }
        
        public OAuthParametersException(string parameterName, string message) : base(message)
        {
            ParameterName = parameterName;
        }
    }

    public class OAuthTokenException : UserNotificationException
    {
        public OAuthTokenException(string message, IOAuthTokenError tokenError) : base(message)
        {
            TokenError = tokenError;
        }

        public OAuthTokenException(string message, IOAuthTokenError tokenError, System.Exception innerException) : base(message, innerException)
        {
            TokenError = tokenError;
        }

        public IOAuthTokenError TokenError { get; set; }
    }

    public class OAuthEncryptionException : System.Exception
    {
        public OAuthEncryptionException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
