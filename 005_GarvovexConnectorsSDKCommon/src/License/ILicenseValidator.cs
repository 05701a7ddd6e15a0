namespace Garvovex.Connectors.SDK.Common.License
{
    /// <summary>
    /// Provides license functionality
    /// </summary>
    public interface ILicenseValidator
    {
        /// <summary>
        /// Evaluate the license and present to the user if not valid
        /// </summary>
        /// <returns>LicenseInfo</returns>
        LicenseInfo ValidateLicense();
    }
}
