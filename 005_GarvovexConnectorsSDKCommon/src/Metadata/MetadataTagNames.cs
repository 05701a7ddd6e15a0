namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Values for property metadata tags, such as the tag searched for by
    /// GetConnectionPropertyByMetadataTag on IConnectionProperties. A property is found only when
    /// its tag equals one of these strings, so changing a value stops existing property metadata
    /// from matching. Casing is not uniform: networkAddress and port are lowercase while the other
    /// values are PascalCase. Copy the values exactly rather than rebuilding them from member
    /// names.
    /// </summary>
    public static class MetadataTagNames
    {
        /// <summary>
        ///     Property is a name part to assemble for the connector name. If more that one then all returned in the output
        /// </summary>
        public const string ConnectorNamePart = "ConnectorNamePart";

        /// <summary>
        ///     Property is a userid normally marked as Secure but has no value if it's set that's the value put in the output.
        /// </summary>
        public const string SpecialFieldUserId = "SpecialFieldUserId";

        /// <summary>
        ///     This is the value used in password is Secure normally not used
        /// </summary>
        public const string SpecialFieldPassword = "SpecialFieldPassword";

        /// <summary>
        ///     This is the special field that use to read the password from the command line
        /// </summary>
        public const string SpecialFieldCommandLinePassword = "SpecialFieldCommandLinePassword";

        /// <summary>
        ///     Value to indicate the property contains a secret that should be protected
        /// </summary>
        public const string SpecialSecurableField = "SpecialSecurableField";

        /// <summary>
        ///     Value to indicate the property is used to identify the link to the credentials for authentication
        /// </summary>
        public const string SpecialFieldCredentialSelect = "SpecialFieldCredentialSelect";

        /// <summary>
        ///     List of tables that the connection string property affects change of
        /// </summary>
        public const string InfluencesTables = "InfluencesTables";

        /// <summary>
        ///     List of fields that the connection string property affects change of
        /// </summary>
        public const string InfluencesFields = "InfluencesFields";

        /// <summary>
        ///     semicolon delimited list of tables that should not be refreshed every time through eventhandling
        /// </summary>
        public const string NoTableRefresh = "NoTableRefresh";

        /// <summary>
        /// Tag for the property that carries the source's network address. This value and Port's
        /// are lowercase, unlike the other tags.
        /// </summary>
        public const string NetworkAddress = "networkAddress";

        /// <summary>
        /// Network port
        /// </summary>
        public const string Port = "port";

        /// <summary>
        /// IP Address of the OAuth server
        /// </summary>
        public const string OAuthServerAuthUrl = "OAuthServerAuthUrl";

        /// <summary>
        /// Url of the OAuth token server
        /// </summary>
        public const string OAuthServerTokenUrl = "OAuthServerTokenUrl";

        /// <summary>
        /// OAuthClientId
        /// </summary>
        public const string OAuthClientId = "OAuthClientId";

        /// <summary>
        /// OAuthClientSecret
        /// </summary>
        public const string OAuthClientSecret = "OAuthClientSecret";

        /// <summary>
        /// OAuthScope
        /// </summary>
        public const string OAuthScope = "OAuthScope";

        /// <summary>
        /// OAuthRedirectUrl
        /// </summary>
        public const string OAuthRedirectUrl = "OAuthRedirectUrl";

        /// <summary>
        /// OAuthAdvancedParameter
        /// </summary>
        public const string OAuthAdvancedParameter = "OAuthAdvancedParameter";

        /// <summary>
        /// OAuthToken
        /// </summary>
        public const string OAuthToken = "OAuthToken";

        /// <summary>
        /// OAuthAccessToken
        /// </summary>
        public const string OAuthAccessToken = "OAuthAccessToken";

        /// <summary>
        /// OAuthEncryptedAccessToken
        /// </summary>
        public const string OAuthEncryptedAccessToken = "OAuthEncryptedAccessToken";

        /// <summary>
        /// OAuthEncryptedRefreshToken
        /// </summary>
        public const string OAuthEncryptedRefreshToken = "OAuthEncryptedRefreshToken";
    }
}
