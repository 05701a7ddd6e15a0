namespace Garvovex.Connectors.SDK.Common.OAuth
{
    /// <summary>
    /// Provides an interface for the OAuth token error model which is returned from an OAuth server.
    /// </summary>
    public interface IOAuthTokenError
    {
        /// <summary>
        /// Error (Required)
        /// </summary>
        string Error { get; set; }

        /// <summary>
        /// Error Description
        /// </summary>
        string ErrorDescription { get; set; }

        /// <summary>
        /// Error URI
        /// </summary>
        string ErrorUri { get; set; }
    }
}
