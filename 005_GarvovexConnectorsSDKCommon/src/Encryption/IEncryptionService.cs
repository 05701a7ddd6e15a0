using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    /// <summary>
    /// Interface that encapsulates encryption service
    /// </summary>
    public interface IEncryptionService
    {
        /// <summary>
        /// Determine if encryption is enabled
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <returns>True if encryption is enabled, false otherwise.</returns>
        bool IsEncryptionEnabled(IConnectionProperties connectionProperties);

        /// <summary>
        /// Encrypts value using symmetric key
        /// </summary>
        /// <param name="value">The value to be encrypted</param>
        /// <returns>Encrypted value in string format</returns>
        string Encrypt(string value);

        /// <summary>
        /// Decrypts value using symmetric key
        /// </summary>
        /// <param name="value">The value to be decrypted</param>
        /// <returns>Decrypted value string format</returns>
        string Decrypt(string value);

        /// <summary>
        /// Encrypts value using given key to handle iterative encryptions
        /// </summary>
        /// <param name="value">The value to be encrypted</param>
        /// <param name="key">symmetric key</param>
        /// <returns>Encrypted value string format</returns>
        string EncryptWithKey(string value, string key);

        /// <summary>
        /// Decrypts value using given key to handle iterative decryptions
        /// </summary>
        /// <param name="value">encrypted value</param>
        /// <param name="key">symmetric key</param>
        /// <returns>Decrypted value string format</returns>
        string DecryptWithKey(string value, string key);
    }
}
