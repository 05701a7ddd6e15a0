using System;

namespace Garvovex.Connectors.SDK.Common.OAuth
{
    /// <summary>
    /// Provides an interface for the OAuth server response which is returned from an OAuth server.
    /// </summary>
    public interface IOAuthTokenServerResponse
    {
        /// <summary>
        /// Access Token (Required)
        /// </summary>
        string AccessToken { get; set; }

        /// <summary>
        /// Refresh Token
        /// </summary>
        string RefreshToken { get; set; }

        /// <summary>
        /// Expires (Seconds) (Required)
        /// </summary>
        int ExpiresIn { get; set; }

        /// <summary>
        /// Refresh Expires (Seconds)
        /// </summary>
        int RefreshTokenExpiresIn { get; set; }
        /// <summary>
        /// Scope (Required)
        /// </summary>
        string Scope { get; set; }
        /// <summary>
        /// Created Date (Required)
        /// </summary>
        DateTime CreatedDate { get; set; }
    }
}
