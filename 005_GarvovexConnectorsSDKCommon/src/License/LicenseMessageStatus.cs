namespace Garvovex.Connectors.SDK.Common.License
{
    /// <summary>
    /// License Message Status Enum
    /// </summary>
    public enum LicenseMessageStatus
    {
        /// <summary>
        /// License Message Status Error
        /// </summary>
        Error,
        /// <summary>
        /// License Message Status Warning
        /// </summary>
        Warning,
        /// <summary>
        /// License Message Status Info
        /// </summary>
        Info
    }
}
