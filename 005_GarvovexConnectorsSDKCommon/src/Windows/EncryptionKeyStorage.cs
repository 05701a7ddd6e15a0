using ConnectorEncryption = Garvovex.Connectors.SDK.Common.Encryption;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    using System;
    using System.Linq;

    using global::Windows.Security.Credentials;

    /// <summary>
    /// Keeps keys in the Windows credential vault, keyed by resource name and user name, with the
    /// key held as the password.
    /// </summary>
    public class EncryptionKeyStorage : ConnectorEncryption.IEncryptionKeyStorage
    {
        readonly PasswordVault passwordVault = new PasswordVault();

        /// <summary>
        /// Get the resource key (Optionally pass in the userName, but not required by this implementation)
        /// </summary>
        /// <returns>Key value retrieved from system store</returns>
        public string GetSymmetricKey(string resourceName, string userName)
        {
            string password = null;

            // Any failure during lookup is logged and returns null to the caller. SaveSymmetricKey
            // does not catch, so its failures reach the caller.
            try
            {
                // Checks that the resource has any credential at all before Retrieve looks up the
                // exact resource and user pair.
                var credential = passwordVault.FindAllByResource(resourceName).FirstOrDefault();
                if (credential != null)
                {
                    password = passwordVault.Retrieve(resourceName, userName).Password;
                }

                return password;
            }
            catch (Exception ex)
            {
                LoggingService.GetLog().Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Save Credential to Credential Manager
        /// </summary>
        /// <param name="key">Key to save</param>
        /// <param name="resourceName">Location of credential</param>
        /// <param name="userName">Credential user name</param>
        public void SaveSymmetricKey(string key, string resourceName, string userName)
        {
            PasswordCredential storedCredential = new PasswordCredential(resourceName, userName, key);
            this.passwordVault.Add(storedCredential);
        }
    }
}
