namespace Garvovex.Connectors.SDK.Common.License
{
    /// <summary>
    /// License Status Enum
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Provides LicenseStatus.Valid
        /// </summary>
        Valid,
        /// <summary>
        /// Provides LicenseStatus.Invalid
        /// </summary>
        Invalid
    }
}
