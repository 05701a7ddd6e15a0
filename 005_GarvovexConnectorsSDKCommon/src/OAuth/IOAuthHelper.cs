using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.OAuth
{
    /// <summary>
    /// Provides interface to help with OAuth actions
    /// </summary>
    public interface IOAuthHelper
    {
        /// <summary>
        /// Builds the redirect url and appends it into the url
        /// </summary>
        string DefaultRedirectUrl { get; }

        /// <summary>
        /// Gets the authorization url path authorization.
        /// </summary>
        /// <param name="authServer">Auth object to build url.</param>
        /// <param name="callContext">Context of call.</param>
        /// <returns>Url token path.</returns>
        string GetAuthorizeUrl(OAuthServer authServer, EngineCallContext callContext);

        /// <summary>
        /// Gets the authorization token response.
        /// </summary>
        /// <param name="authServer">Auth object to build token url.</param>
        /// <param name="authCodeResponse">Authorization code used to get token.</param>
        /// <param name="callContext">Context of call.</param>
        /// <returns>Authorization code response.</returns>
        IOAuthTokenServerResponse GetToken(OAuthServer authServer, string authCodeResponse, EngineCallContext callContext);

        /// <summary>
        /// Refreshes the authentication token.
        /// </summary>
        /// <param name="authServer">Authentication object.</param>
        /// <param name="refreshToken">Refresh token.</param>
        /// <param name="cacheToken">Should the token be cached? true if should be cached, false otherwise</param>
        /// <param name="forceRenew">Force token renewal even if still IsTokenValid</param>
        /// <returns>Refresh response.</returns>
        IOAuthTokenServerResponse RefreshAuthToken(OAuthServer authServer, string refreshToken, bool cacheToken, bool forceRenew);

        /// <summary>
        /// Builds the client response from the server response message.
        /// </summary>
        /// <param name="serverTokenResponse">Response received from authentication server.</param>
        /// <returns>Client token response object.</returns>
        OAuthTokenClientResponse BuildOAuthClientResponse(IOAuthTokenServerResponse serverTokenResponse);

        /// <summary>
        /// Builds the client response from the server response message.
        /// </summary>
        /// <param name="serverTokenResponse">Response received from authentication server.</param>
        /// <returns>Client token response object.</returns>
        TClientResponse BuildOAuthClientResponse<TClientResponse>(IOAuthTokenServerResponse serverTokenResponse) where TClientResponse : OAuthTokenClientResponse, new();

        /// <summary>
        /// Encrypt token
        /// </summary>
        /// <param name="token">Token to encrypt</param>
        /// <returns>Encrypted token</returns>
        string EncryptToken(string token);

        /// <summary>
        /// Decrypt token
        /// </summary>
        /// <param name="token">Token to decrypt</param>
        /// <returns>Decrypted token</returns>
        string DecryptToken(string token);

        /// <summary>
        /// Update oauth token pair by using refresh token or getting new tokens via client id and secret
        /// </summary>
        /// <param name="connectionProperties">Properties object to check and update token</param>
        /// <param name="oauthServer">OAuth server to use</param>
        /// <param name="forceRenew">force renewal to obtain a new token</param>
        /// <returns>current token</returns>
        string UpdateOAuthToken(ConnectionProperties connectionProperties, OAuthServer oauthServer ,bool forceRenew = false);
    }
}
