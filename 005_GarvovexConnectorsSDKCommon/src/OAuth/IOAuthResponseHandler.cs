using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.OAuth
{
    /// <summary>
    /// Generic interface for connectors to parse OAuth server responses and update connection properties during an OAuth flow. This interface is used by IOAuthHelper.
    /// </summary>
    /// <typeparam name="TOAuthTokenServerResponse">A type that derives from IOAuthTokenServerResponse and provides the model used to parse the raw response.</typeparam>
    /// <typeparam name="TOAuthTokenError">A type that derives from IOAuthTokenError and provides the model used to parse the raw error response.</typeparam>
    public interface IOAuthResponseHandler<TOAuthTokenServerResponse, TOAuthTokenError> 
        where TOAuthTokenServerResponse : IOAuthTokenServerResponse 
        where TOAuthTokenError : IOAuthTokenError
    {
        /// <summary>
        /// Defines how to deserialize the raw response into the selected type of TOAuthTokenServerResponse for this connector.
        /// </summary>
        /// <param name="rawResponse">Raw response from the OAuth server.</param>
        /// <returns>TOAuthTokenServerResponse object.</returns>
        TOAuthTokenServerResponse ParseTokenResponse(string rawResponse);

        /// <summary>
        /// Defines how to deserialize the raw error response into the selected type of TOAuthTokenError for this connector.
        /// </summary>
        /// <param name="rawResponse">Raw error response from the OAuth server.</param>
        /// <returns>TOAuthTokenError object.</returns>
        TOAuthTokenError ParseTokenError(string rawResponse);
        
        /// <summary>
        /// Defines how to update connection properties using the deserialized response object.
        /// </summary>
        /// <param name="properties">ConnectionProperties object to update.</param>
        /// <param name="response">Deserialized object from calling ParseTokenResponse().</param>
        void UpdateTokenProperties(ConnectionProperties properties, IOAuthTokenServerResponse response);
    }
}
