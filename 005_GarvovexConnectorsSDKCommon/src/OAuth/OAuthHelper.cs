/*
 * Implements the OAuth 2 authorization-code and refresh-token flows for connectors, plus the data
 * contracts exchanged with token servers and clients. GetAuthorizeUrl builds the redirect URL and,
 * when state verification is on, caches an OAuthRequestState (state code, user, tenant and
 * optional PKCE verifier). GetToken then takes the callback query, checks that its state came from
 * the same user and tenant, removes that cache entry and posts the code to the token endpoint.
 * RefreshAuthToken and UpdateOAuthToken renew access tokens kept in connection properties and can
 * cache refreshed responses. An IOAuthResponseHandler parses the token-server JSON and writes
 * tokens back into properties, and an IEncryptionService encrypts and decrypts the tokens.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Policy;
using System.Text;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Encryption;
using Garvovex.Connectors.SDK.Common.Exceptions;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Logging;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.OAuth
{
    /// <summary>
    /// Holds what is remembered between the authorize step and the token step. Members marked
    /// EmitDefaultValue = false are left out when null, but RequestState is always written.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class OAuthRequestState
    {
        [System.Runtime.Serialization.DataMember(Name = "userId", EmitDefaultValue = false)]
        public string UserId { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "tenantId", EmitDefaultValue = false)]
        public string TenantId { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "requestState")]
        public string RequestState { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "codeVerifier", EmitDefaultValue = false)]
        public string CodeVerifier { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "codeChallenge", EmitDefaultValue = false)]
        public string CodeChallenge { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class OAuthTokenServerResponse : IOAuthTokenServerResponse
    {
        [System.Runtime.Serialization.DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Read as seconds by BuildOAuthClientResponse through AddSeconds, and capped by
        /// TOKEN_CACHE_LIFE in RefreshAuthToken. A missing value is 0, which makes ExpirationDate
        /// equal CreatedDate.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "expires_in")]
        public int ExpiresIn { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "refresh_token_expires_in")]
        public int RefreshTokenExpiresIn { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "scope")]
        public string Scope { get; set; }
        /// <summary>
        /// Carries no DataMember attribute. PostTokenRequest sets it to the local time the response
        /// arrived.
        /// </summary>
        public DateTime CreatedDate { get; set; }
    }

    /// <summary>
    /// Response object for a token request
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class OAuthTokenClientResponse
    {
        /// <summary>
        /// OAuth standard version
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "oAuthLevel")]
        public int OAuthVersion { get; set; }

        /// <summary>
        /// Screen name used during the authentication (optional)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "extraInfoForUI")]
        public string ScreenName { get; set; }

        /// <summary>
        /// Encrypted access token 
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "accessToken")]
        public string EncryptedAccessToken { get; set;}

        /// <summary>
        /// Encrypted refresh token (optional)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "refreshToken")]
        public string EncryptedRefreshToken { get; set; }

        /// <summary>
        /// Token creation date
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "createdDate")]
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Token expirarion date
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "expirationDate")]
        public DateTime ExpirationDate { get; set; }
    }

    /// <summary>
    /// Token Info stored in oauthtoken
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class OAuthTokenInfo
    {
        /// <summary>
        /// Screen name used during the authentication (optional)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "screenName")]
        public string ScreenName { get; set; }

        /// <summary>
        /// Token creation date
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "created")]
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Token expirarion date
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "expires")]
        public DateTime ExpirationDate { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Maps the error body of a token endpoint. PostTokenRequest parses it on HTTP 400 and hands it
    /// on inside an OAuthTokenException.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class OAuthTokenError : IOAuthTokenError
    {
        [System.Runtime.Serialization.DataMember(Name = "error")]
        public string Error { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "error_description")]
        public string ErrorDescription { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "error_uri")]
        public string ErrorUri { get; set; }
    }

    /// <summary>
    /// Encapsulates a set of parameters to be used in the OAuth flow
    /// </summary>
    public class OAuthServer
    {
        /// <summary>
        /// OAuth authorize url
        /// </summary>
        public string AuthorizeUrl { get; set; }

        /// <summary>
        /// Oauth token url
        /// </summary>
        public string TokenUrl { get; set; }

        /// <summary>
        /// Oauth client id
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Oauth client secret
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// Requested oauth scope
        /// </summary>
        public string RequestScope { get; set; }

        /// <summary>
        /// OAuth redirection url
        /// </summary>
        public string RedirectUrl { get; set; }

        /// <summary>
        ///  Whether state verification is supported or not. Default true, set to false for servers that don't support it
        /// </summary>
        public bool SupportsStateVerification { get; set; } = true;

        /// <summary>
        ///  Whether to enable or disable PKCE (Proof Key Challenge) extension. Default true, set to false for systems that don't support PKCE
        /// </summary>
        public bool EnablePKCE { get; set; } = true;

        /// <summary>
        /// Additional parameters passed as is in the token request as string key-value pair
        /// </summary>
        public IDictionary<string, string> AdvancedParameters { get; private set; }

        /// <summary>
        /// AdvancedParameters starts as an empty dictionary, so GetToken can AddRange it without a
        /// null check. Its setter is private, so callers add entries rather than replace the
        /// dictionary.
        /// </summary>
        public OAuthServer()
        {
            AdvancedParameters = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Default handler that parses raw bodies with JsonUtils into the generic types. Every member
    /// is virtual, so a server with nonstandard payloads can be supported by overriding just the
    /// parsing or the property update.
    /// </summary>
    public class OauthResponseHandler<TOAuthTokenServerResponse, TOAuthTokenError> : IOAuthResponseHandler<TOAuthTokenServerResponse, TOAuthTokenError>
        where TOAuthTokenServerResponse : IOAuthTokenServerResponse
        where TOAuthTokenError :IOAuthTokenError
    {
        public virtual TOAuthTokenError ParseTokenError(string rawError)
        {
            return JsonUtils.ParseJson<TOAuthTokenError>(rawError);
        }

        public virtual TOAuthTokenServerResponse ParseTokenResponse(string rawResponse)
        {
            return JsonUtils.ParseJson<TOAuthTokenServerResponse>(rawResponse);
        }

        /// <summary>
        /// Writes only the access token, into the property tagged OAuthAccessToken. When no such
        /// property exists nothing changes. Refresh token and expiry properties are not touched
        /// here.
        /// </summary>
        public virtual void UpdateTokenProperties(ConnectionProperties properties, IOAuthTokenServerResponse response)
        {
            //Update the access token always
            Property accessTokenProp = properties.GetConnectionPropertyByMetadataTag("OAuthAccessToken");
            if (accessTokenProp != null)
            {
                accessTokenProp.Value = response.AccessToken;
            }
        }
    }

    /// <summary>
    /// Closes the generic handler over the standard response and error contracts, with no extra
    /// behavior.
    /// </summary>
    public class DefaultOauthResponseHandler : OauthResponseHandler<OAuthTokenServerResponse, OAuthTokenError>
    {
    }

    /// <summary>
    /// Helper which provides support for the  Open Authorization Framework (OAuth v2)
    /// </summary>
    /// <typeparam name="TOAuthTokenServerResponse"></typeparam>
    /// <typeparam name="TOAuthTokenError"></typeparam>
    public class DefaultOAuthHelper<TOAuthTokenServerResponse, TOAuthTokenError> : IOAuthHelper
       where TOAuthTokenServerResponse : IOAuthTokenServerResponse
        where TOAuthTokenError : IOAuthTokenError
    {
        /// <summary>
        /// Shared prefix for both kinds of cache entry: request states use
        /// "DefaultOAuthHelper:&lt;state&gt;" and refreshed tokens use
        /// "DefaultOAuthHelper:&lt;clientId&gt;:&lt;tokenUrl&gt;:&lt;refreshToken&gt;".
        /// </summary>
        private static string CACHING_KEY_PREFIX = "DefaultOAuthHelper";
        /// <summary>
        /// Lifetime passed to the cache for saved request states. A callback arriving after the
        /// entry expires fails the state check, and the user has to authenticate again.
        /// </summary>
        private static int REQUEST_STATE_LIFE = 600;
        /// <summary>
        /// Upper bound on a cached refreshed token's lifetime. RefreshAuthToken uses ExpiresIn
        /// instead when it lies between 1 and this value.
        /// </summary>
        private static int TOKEN_CACHE_LIFE = 3600;
        private static string TOKEN_ENCRYPTIONKEY = "TOKEN_ENCRYPTIONKEY";
        private static string TOKEN_ENCRYPTIONKEY_FILE = "TOKEN_ENCRYPTIONKEY_FILE";
        private static string DEFAULT_TOKEN_ENCRYPTIONKEY = "<default-token-encryption-key>";

        /// <summary>
        /// Used whenever OAuthServer.RedirectUrl is empty, and exposed through DefaultRedirectUrl.
        /// </summary>
        private static string DEFAULT_REDIRECT_URL = "https://connector.example/auth/oauth/v2.htm";
        private ICachingService _cachingService;
        protected IEncryptionService _encrytionService;
        /// <summary>
        /// Parses token-server responses and errors, and writes refreshed tokens into connection
        /// properties.
        /// </summary>
        private IOAuthResponseHandler<TOAuthTokenServerResponse, TOAuthTokenError> _oAuthResponseHandler;

        /// <summary>
        /// Both constructors end by calling the virtual InitEncryption, which is what sets
        /// _encrytionService. An override in a subclass runs before that subclass's constructor
        /// body, so it cannot rely on anything that body assigns.
        /// </summary>
        public DefaultOAuthHelper(ICachingService cachingService,
            IOAuthResponseHandler<TOAuthTokenServerResponse, TOAuthTokenError> responseParser)
        {
            _oAuthResponseHandler = responseParser;
            _cachingService = cachingService;
            InitEncryption(DEFAULT_TOKEN_ENCRYPTIONKEY);
        }

        public DefaultOAuthHelper(ICachingService cachingService,
            IOAuthResponseHandler<TOAuthTokenServerResponse, TOAuthTokenError> responseParser, string encryptionKey)
        {
            _oAuthResponseHandler = responseParser;
            _cachingService = cachingService;
            InitEncryption(encryptionKey);
        }

        public string DefaultRedirectUrl => DEFAULT_REDIRECT_URL;

        /// <summary>
        /// The default installs DummyEncryptionService. Override this to supply another
        /// IEncryptionService to EncryptToken and DecryptToken.
        /// </summary>
        protected virtual void InitEncryption(string encryptionKey)
        {
            _encrytionService = new DummyEncryptionService();
        }

        public string GetAuthorizeUrl(OAuthServer authServer, EngineCallContext callContext)
        {

            if (string.IsNullOrEmpty(authServer.AuthorizeUrl))
            {
                throw new OAuthParametersException("AuthorizeUrl", "AuthorizeUrl cannot be empty");
            }

            if (string.IsNullOrEmpty(authServer.ClientId))
            {
                throw new OAuthParametersException("ClientId", "ClientId cannot be empty");
            }

            if (!ValidateUrl(authServer.AuthorizeUrl))
            {
                throw new OAuthParametersException("AuthorizeUrl", "Invalid Authorize Url");
            }

            string redirectUrl = string.IsNullOrEmpty(authServer.RedirectUrl)
                ? DEFAULT_REDIRECT_URL
                : authServer.RedirectUrl;

            var urlEncodedParameters = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("client_id", authServer.ClientId),
                new KeyValuePair<string, string>("response_type", "code")
            };

            if (!string.IsNullOrEmpty(authServer.RequestScope))
            {
                urlEncodedParameters.Add(new KeyValuePair<string, string>("scope", authServer.RequestScope));
            }

            if (!string.IsNullOrEmpty(authServer.RedirectUrl))
            {
                urlEncodedParameters.Add(new KeyValuePair<string, string>("redirect_uri", redirectUrl));
            }

            // The PKCE parameters are added inside AddStatePKCEVerification, so with state
            // verification off EnablePKCE has no effect on the authorize URL.
            if (authServer.SupportsStateVerification)
            {
                AddStatePKCEVerification(authServer, callContext, urlEncodedParameters);               
            }                      

            // The first pair is prefixed with "?" and each later pair with "&". Only the values
            // are URL-encoded; the keys are fixed literals.
            string oauthAuthUrlParams = "";
            foreach (KeyValuePair<string, string> keyValuePair in urlEncodedParameters)
            {
                oauthAuthUrlParams += oauthAuthUrlParams.Length == 0 ? "?" : "&";
                oauthAuthUrlParams += keyValuePair.Key + "=" + WebUtility.UrlEncode(keyValuePair.Value);     
            }

            return  authServer.AuthorizeUrl + oauthAuthUrlParams;

        }

        /// <summary>
        /// Saves the request state to the cache before adding any parameter. If the cache write
        /// fails an exception is thrown, so no authorize URL is returned with a state that GetToken
        /// could never find.
        /// </summary>
        private void AddStatePKCEVerification(OAuthServer authServer, EngineCallContext callContext, List<KeyValuePair<string, string>> urlParts)
        {
            OAuthRequestState requestState = new OAuthRequestState();
            requestState.RequestState = GetUniqueStateCode();

            if (authServer.EnablePKCE)
            {
                // 128 characters is the top of the 43–128 length range PKCE allows for a verifier.
                requestState.CodeVerifier = GetCodeVerifier(128);
                requestState.CodeChallenge = GetCodeChallenge(requestState.CodeVerifier);
            }

            // Recording user and tenant lets GetToken reject a callback that is completed under a
            // different user or tenant.
            requestState.UserId = callContext.UserId;
            requestState.TenantId = callContext.TenantId;
            string cachingKey = CACHING_KEY_PREFIX + ":" + requestState.RequestState;
            try
            {
                _cachingService.SaveObject(cachingKey,
                    requestState, REQUEST_STATE_LIFE);
            }
            catch (Exception e)
            {
                SdkLogger.Error("Failed to save state in cache " + e.Message, callContext);
                // The cache error detail goes only to the log. The caller sees a generic message,
                // and GetAuthorizeUrl returns no URL.
                throw new Exception("Failed to save state, please try again");
            }

            urlParts.Add(new KeyValuePair<string, string>("state", requestState.RequestState));

            if (authServer.EnablePKCE)
            {
                urlParts.Add(new KeyValuePair<string, string>("code_challenge", requestState.CodeChallenge));
                // "S256" tells the server the challenge is the base64url SHA-256 of the verifier,
                // which is what GetCodeChallenge produces.
                urlParts.Add(new KeyValuePair<string, string>("code_challenge_method", "S256"));
            }
        }


        /// <summary>
        /// For each character, draws 4 bytes from the cryptographic generator, reads them as a uint
        /// and takes the remainder by 62 to index the alphanumeric set. Example: a uint of 1000
        /// gives 1000 % 62 = 8, which is 'I'.
        /// </summary>
        protected virtual string GetCodeVerifier(int length)
        {
            string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            char[] byteArray = new char[length];
            byte[] randomBytes = new byte[4];

            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                for (int i = 0; i < length; i++)
                {
                    rng.GetBytes(randomBytes);
                    byteArray[i] = chars[(int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)chars.Length)];
                }
            }

            return new string(byteArray);
        }

        /// <summary>
        /// Hashes the UTF-8 verifier with SHA-256 and base64url-encodes it. The 32-byte hash
        /// becomes 44 base64 characters, or 43 once the trailing '=' is removed.
        /// </summary>
        protected virtual string GetCodeChallenge(string codeVerifier)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                return Base64UrlEncode(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(codeVerifier)));
            }
        }

        /// <summary>
        /// authCodeResponse is parsed as a URL query such as "code=X&amp;state=Y". Checks run in
        /// order (code, TokenUrl, ClientId, ClientSecret, https TokenUrl), so a missing code is
        /// reported before any server setting.
        /// </summary>
        public IOAuthTokenServerResponse GetToken(OAuthServer authServer, string authCodeResponse, EngineCallContext callContext)
        {
            string redirectUrl = string.IsNullOrEmpty(authServer.RedirectUrl)
                ? DEFAULT_REDIRECT_URL
                : authServer.RedirectUrl;

            NameValueCollection queryParams = System.Web.HttpUtility.ParseQueryString(authCodeResponse);
            string authCode = queryParams["code"];
            if (string.IsNullOrEmpty(authCode))
            {
                throw new OAuthParametersException("code", "code cannot be empty");
            }

            if (string.IsNullOrEmpty(authServer.TokenUrl))
            {
                throw new OAuthParametersException("TokenUrl", "TokenUrl cannot be empty");
            }


            if (string.IsNullOrEmpty(authServer.ClientId))
            {
                throw new OAuthParametersException("CliendId", "Client Id cannot be empty");
            }

            if (string.IsNullOrEmpty(authServer.ClientSecret))
            {
                throw new OAuthParametersException("ClientSecret", "Client secret cannot be empty");
            }

            if (!ValidateUrl(authServer.TokenUrl))
            {
                throw new OAuthParametersException("TokenUrl", "Invalid Token Url");
            }

            OAuthRequestState requestState = null;
            // A cache read error and a missing entry both end in the same "Invalid request state"
            // error. The stored state, user and tenant are then compared ordinally with the
            // callback and call context.
            if (authServer.SupportsStateVerification)
            {
                string authCodeState = queryParams["state"];
                if (string.IsNullOrEmpty(authCodeState))
                {
                    throw new OAuthParametersException("state", "state cannot be empty");
                }
                string cachingKey = CACHING_KEY_PREFIX + ":" + authCodeState;
                try
                {
                    var cacheResult = _cachingService.GetObject<OAuthRequestState>(cachingKey);
                    if (cacheResult != null && cacheResult.WasFound)
                    {
                        requestState = cacheResult.Result;
                    }
                }
                catch (Exception e)
                {
                    SdkLogger.Error("Failed to retrieve state from cache " + e.Message, callContext);
                    throw new OAuthParametersException("state", "Invalid request state, please re-authenticate");
                }


                //If the response does not match the request, throw an error
                if (requestState == null || string.CompareOrdinal(requestState.RequestState, authCodeState) != 0 ||
                    string.CompareOrdinal(requestState.UserId, callContext.UserId) != 0 || 
                    string.CompareOrdinal(requestState.TenantId, callContext.TenantId) != 0)
                {
                    SdkLogger.Error("Request state does not match", callContext);
                    throw new OAuthParametersException("state", "Invalid request state, please re-authenticate");
                }

                //If the request is OK, remove it from cache to prevent reuse
                try
                {
                    // If removal fails it is only logged, and the state stays in the cache until
                    // REQUEST_STATE_LIFE runs out.
                    _cachingService.Remove(cachingKey);
                }
                catch (Exception e)
                {
                    SdkLogger.Warn("Failed to remove state from cache " + e.Message, callContext);
                }
            }
            
            // redirect_uri is always sent here, using DEFAULT_REDIRECT_URL when none is
            // configured.
            var urlEncodedParameters = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("redirect_uri", redirectUrl),
                new KeyValuePair<string, string>("code", authCode)
            };

            // The verifier comes only from the cached request state. With
            // SupportsStateVerification false, requestState stays null and this throws whenever
            // EnablePKCE is true, so PKCE needs state verification turned on.
            if (authServer.EnablePKCE)
            {
                if (requestState == null || string.IsNullOrEmpty(requestState.CodeVerifier))
                {
                    SdkLogger.Error("Code verifier not found in request state", callContext);
                    throw new UserParametersException("Invalid request state, please re-authenticate");
                }
                urlEncodedParameters.Add(new KeyValuePair<string, string>("code_verifier", requestState.CodeVerifier));
            }

            if (!string.IsNullOrEmpty(authServer.RequestScope))
            {
                urlEncodedParameters.Add(new KeyValuePair<string, string>("scope", authServer.RequestScope));
            }

            //Add any other parameters required by oauth servers
            urlEncodedParameters.AddRange(authServer.AdvancedParameters);

            // Client credentials are sent as HTTP Basic: the base64 of "clientId:clientSecret".
            // For example, "id:secret" becomes "aWQ6c2VjcmV0".
            string encodedOauthClient = Base64Encode(authServer.ClientId + ":" + authServer.ClientSecret);

            var tokenResponse = PostTokenRequest(encodedOauthClient, authServer.TokenUrl, urlEncodedParameters);
            return tokenResponse;
        }

        /// <summary>
        /// Uses a new HttpClient for each call and waits synchronously on the async calls. The
        /// first parameter is sent as Basic credentials. A 200 reply is parsed and stamped with
        /// CreatedDate; a 400 reply becomes an OAuthTokenException carrying the parsed error; any
        /// other status becomes an HttpRequestException.
        /// </summary>
        protected virtual TOAuthTokenServerResponse PostTokenRequest(string clientBearerToken, string tokenUrl, List<KeyValuePair<string, string>> formContents)
        {
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("authorization", "Basic " + clientBearerToken);
                var content = new FormUrlEncodedContent(formContents);
                HttpResponseMessage response;
                try
                {
                    response =  client.PostAsync(tokenUrl, content).Result;
                }
                catch (Exception e)
                {
                    // The transport error is logged with its exception but rethrown as a plain
                    // Exception without an inner exception.
                    SdkLogger.Error("Error making token request", e);
                    throw new Exception("Error making token request");
                }
                // The body is read before the status is checked, so it can be logged whatever the
                // status is.
                using (var streamReader = new StreamReader(response.Content.ReadAsStreamAsync().Result))
                {
                    string responseContent = streamReader.ReadToEndAsync().Result;
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        TOAuthTokenServerResponse tokenResponse = _oAuthResponseHandler.ParseTokenResponse(responseContent);
                        // BuildOAuthClientResponse derives ExpirationDate from this stamp.
                        tokenResponse.CreatedDate = DateTime.Now;
                        return tokenResponse;
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        SdkLogger.Error("Error in token response " + responseContent);
                        TOAuthTokenError tokenError = _oAuthResponseHandler.ParseTokenError(responseContent);
                        string errMessage = "OAuth request failed with error " + tokenError.Error;
                        if (!string.IsNullOrEmpty(tokenError.ErrorDescription))
                        {
                            errMessage += ", description: " + tokenError.ErrorDescription;
                        }
                        errMessage += ". Please update the credentials for the current connection.";
                        throw new OAuthTokenException(errMessage, tokenError);
                    }

                    SdkLogger.Error($"Token request failed with code {response.StatusCode}, response {responseContent}");
                    throw new HttpRequestException($"Token request failed with code {response.StatusCode}.");
                }
            }
        }


        /// <summary>
        /// The cache key combines ClientId, TokenUrl and the refresh token, so different clients,
        /// servers or refresh tokens never share an entry. A cache read failure only logs a warning
        /// and falls through to a fresh request. When renewToken is true and cacheToken is set, the
        /// new response overwrites the cached one.
        /// </summary>
        public IOAuthTokenServerResponse RefreshAuthToken(OAuthServer authServer, string refreshToken,
            bool cacheToken, bool renewToken)
        {
            string cachingKey = CACHING_KEY_PREFIX + ":" +
                                authServer.ClientId + ":" +
                                authServer.TokenUrl + ":" +
                                refreshToken;
            if (cacheToken && !renewToken) //If the token is renewed, do not return a cached token as it will not have the refresh token
            {
                CachedResult<TOAuthTokenServerResponse> result = null;
                try
                {
                    result = _cachingService.GetObject<TOAuthTokenServerResponse>(cachingKey);
                }
                catch (Exception ex)
                {
                    SdkLogger.Warn($"Failed to retrieve token from cache {ex.Message}");
                }

                if (result != null && result.WasFound)
                {
                    SdkLogger.Debug("Previous refreshed token found in cache");
                    return result.Result;
                }
            }

            var urlEncodedParameters = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("refresh_token", refreshToken)
            };

            if (!string.IsNullOrEmpty(authServer.RequestScope))
            {
                urlEncodedParameters.Add(new KeyValuePair<string, string>("scope", authServer.RequestScope));
            }
            
            SdkLogger.Debug("Refreshing oauth token");
            string oauthClient = Base64Encode(authServer.ClientId + ":" + authServer.ClientSecret);
            TOAuthTokenServerResponse tokenResp  = PostTokenRequest(oauthClient, authServer.TokenUrl, urlEncodedParameters);           

            if (cacheToken)
            {
                try
                {
                    // Example: ExpiresIn 1800 caches for 1800; ExpiresIn 7200 or 0 caches for
                    // TOKEN_CACHE_LIFE, which is 3600.
                    int lifeTime = tokenResp.ExpiresIn > 0 && tokenResp.ExpiresIn <= TOKEN_CACHE_LIFE
                        ? tokenResp.ExpiresIn
                        : TOKEN_CACHE_LIFE;
                    _cachingService.SaveObject(cachingKey, tokenResp, lifeTime);
                }
                catch (Exception ex)
                {
                    // A failed cache write is logged and ignored, and the fresh token is still
                    // returned.
                    SdkLogger.Warn($"Failed to save token in the cache {ex.Message}");
                }
            }
            return tokenResp;
        }

        /// <summary>
        /// Shortcut for the generic overload using the base client response type.
        /// </summary>
        public OAuthTokenClientResponse BuildOAuthClientResponse(IOAuthTokenServerResponse serverTokenResponse)
        {
            return BuildOAuthClientResponse<OAuthTokenClientResponse>(serverTokenResponse);
        }

        /// <summary>
        /// Callers can pass a subclass of OAuthTokenClientResponse to add fields. ScreenName is not
        /// set here. Example: CreatedDate 10:00:00 with ExpiresIn 3600 gives ExpirationDate
        /// 11:00:00.
        /// </summary>
        public TClientResponse BuildOAuthClientResponse<TClientResponse>(
            IOAuthTokenServerResponse serverTokenResponse) where TClientResponse : OAuthTokenClientResponse, new()
        {
            TClientResponse response = new TClientResponse();
            response.OAuthVersion = 2;
            response.EncryptedAccessToken = EncryptToken(serverTokenResponse.AccessToken);
            response.EncryptedRefreshToken = EncryptToken(serverTokenResponse.RefreshToken);         
            response.CreatedDate = serverTokenResponse.CreatedDate;
            response.ExpirationDate = response.CreatedDate.AddSeconds(serverTokenResponse.ExpiresIn);
            return response;
        }

      /// <summary>
      /// Any encryption failure is logged and rethrown as an OAuthEncryptionException, with the
      /// original exception as the inner exception.
      /// </summary>
      public string EncryptToken(string token)
        {
            try
            {
                return _encrytionService.Encrypt(token);
            }
            catch (Exception e)
            {            
                SdkLogger.Error("Failed to encrypt tokens " + e.Message);
                throw new OAuthEncryptionException("Failed to build response, please try again", e);
            }
        }

        /// <summary>
        /// Works like EncryptToken, but logs the failure as a warning. UpdateOAuthToken relies on
        /// it for both the stored access token and the refresh token.
        /// </summary>
        public string DecryptToken(string token)
        {
            try
            {
                return _encrytionService.Decrypt(token);
            }
            catch (Exception e)
            {               
                SdkLogger.Warn("Failed to decrypt token " + e.Message);
                throw new OAuthEncryptionException("Failed to build token, please try again", e);
            }
        }
        /// <summary>
        /// Returns the access token for a connection and updates the OAuthAccessToken property.
        /// Without forceRenew it returns null when no OAuthToken property is set, and it throws
        /// when the encrypted access token is missing. It uses the stored token while it has not
        /// expired and refreshes it otherwise. With forceRenew it always refreshes, bypassing the
        /// refresh cache.
        /// </summary>
        public string UpdateOAuthToken(ConnectionProperties connectionProperties, OAuthServer authServer,
            bool forceRenew = false)
        {

            if (!forceRenew) //If the token is forcefully renewed, do not return the current token - ignore any existing tokens and tokens in cache
            {
                string tokenStr =
                    connectionProperties.GetConnectionPropertyByMetadataTag("OAuthToken")?.Value;
                if (string.IsNullOrEmpty(tokenStr))
                {
                    return null;
                }

                string tokenEnc =
                    connectionProperties.GetConnectionPropertyByMetadataTag("OAuthEncryptedAccessToken")?.Value;

                if (string.IsNullOrEmpty(tokenEnc))
                {
                    throw new InvalidConnectionPropertiesException(
                        "OAuth token not available. Please update the credentials for the current connection.");
                }

                OAuthTokenInfo tokenInfo = JsonUtils.ParseJson<OAuthTokenInfo>(tokenStr);

                // DateTime.MinValue, the initializer value when no expiry was stored, is treated
                // as never expiring. Example: an expiry five minutes from now reuses the stored
                // token; one an hour ago falls through to refresh.
                if (tokenInfo.ExpirationDate == DateTime.MinValue ||
                    tokenInfo.ExpirationDate > DateTime.UtcNow)
                {
                    Property p = connectionProperties.GetConnectionPropertyByMetadataTag("OAuthAccessToken");
                    string accessToken = DecryptToken(tokenEnc);
                    if (p != null)
                    {
                        p.Value = accessToken;
                    }

                    return accessToken;
                }
            }

            //Token ready to be refreshed
            string refreshTokenEnc =
                connectionProperties.GetConnectionPropertyByMetadataTag("OAuthEncryptedRefreshToken")?.Value;

            if (string.IsNullOrEmpty(refreshTokenEnc))
            {
                throw new OAuthParametersException("accesstoken",
                    "OAuth token has expired. Please update the credentials for the current connection.");
            }

            // With no server settings passed in, they are read from the connection properties.
            if (authServer == null)
            {
                authServer = connectionProperties.GetOAuthServerSettings();
            }

            string refreshToken = DecryptToken(refreshTokenEnc);
            try
            {
                // cacheToken is true, so an ordinary refresh can reuse a response cached by an
                // earlier call with the same refresh token. forceRenew is passed as renewToken, so
                // a forced renewal always contacts the server.
                IOAuthTokenServerResponse tokenResp = RefreshAuthToken(authServer, refreshToken, true, forceRenew);
                _oAuthResponseHandler.UpdateTokenProperties(connectionProperties, tokenResp);
                return tokenResp.AccessToken;
            }
            catch (OAuthTokenException tokenEx)
            {
                // The parsed server error is rebuilt into the message, and the OAuthTokenException
                // is kept as the inner exception.
                string errMessage = "OAuth request failed with error " + tokenEx.TokenError.Error;
                if (!string.IsNullOrEmpty(tokenEx.TokenError.ErrorDescription))
                {
                    errMessage += ", description: " + tokenEx.TokenError.ErrorDescription;
                }

                errMessage += ". Please update the credentials for the current connection.";
                throw new Exception(errMessage, tokenEx);
            }
        }

        /// <summary>
        /// Format "N" yields 32 hex digits without hyphens. The value becomes both the state
        /// parameter and the suffix of its cache key.
        /// </summary>
        protected virtual string GetUniqueStateCode()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static bool ValidateUrl(string url)
        {
            Uri uriResult;
            return Uri.TryCreate(url, UriKind.Absolute, out uriResult) && uriResult.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Standard base64 of the UTF-8 bytes, with padding kept, as Basic credentials expect.
        /// </summary>
        private static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
        /// <summary>
        /// Turns standard base64 into its URL-safe form by replacing '+' and '/' and removing a
        /// single trailing '='.
        /// </summary>
        private static string Base64UrlEncode(byte[] plainTextBytes) 
        {
            var encToken = Convert.ToBase64String(plainTextBytes);
            encToken = encToken.Replace("+", "-");
            encToken = encToken.Replace("/","_");
            encToken = encToken.Replace("\\","_");
            encToken = System.Text.RegularExpressions.Regex.Replace(encToken, "=$", "");
            return encToken;
        }

        private string GetConfig(string key)
        {
            string configValue = System.Environment.GetEnvironmentVariable(key);
            if (configValue == null)
            {
                return string.Empty;
            }
            return configValue;
        }
    }
}
