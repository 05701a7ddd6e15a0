/*
 * Encrypts and decrypts credential strings with one AES key and IV held in key storage. The
 * entries are named by the configured resource name and by the process name with "Key" or "IV"
 * appended. Encrypt first adds a SHA-256 integrity prefix through IComputeHash and then runs
 * ISymmetricEncryption, while Decrypt undoes the two steps in reverse order. The WithKey variants
 * ignore their key argument and use the stored pair.
 */
using System;
using System.Security.Cryptography;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    public class EncryptionService : IEncryptionService
    {
        private readonly ISymmetricEncryption symmetricEncryption;
        private readonly IEncryptionKeyStorage encryptionKeyStorage;
        private readonly IEncryptionSettings encryptionSettings;
        private readonly IComputeHash computeHash;
        /// <summary>
        /// A single SHA-256 instance is shared by Encrypt and Decrypt for building and checking the
        /// hash prefix.
        /// </summary>
        private readonly SHA256 sha256 = new SHA256Managed();

        /// <summary>
        /// Every dependency is required; a null one throws ArgumentNullException naming the
        /// parameter.
        /// </summary>
        public EncryptionService(ISymmetricEncryption symmetricEncryption, IEncryptionKeyStorage encryptionKeyStorage, IEncryptionSettings encryptionSettings, IComputeHash computeHash)
        {
            if (symmetricEncryption == null) throw new ArgumentNullException("symmetricEncryption");
            if (encryptionKeyStorage == null) throw new ArgumentNullException("encryptionKeyStorage");
            if (encryptionSettings == null) throw new ArgumentNullException("encryptionSettings");
            if (computeHash == null) throw new ArgumentNullException("computeHash");

            this.symmetricEncryption = symmetricEncryption;
            this.encryptionKeyStorage = encryptionKeyStorage;
            this.encryptionSettings = encryptionSettings;
            this.computeHash = computeHash;
        }

        /// <summary>
        /// Checks if encryption is enabled or not
        /// </summary>
        /// <param name="connectionProperties">Connection properties with EnableCredentialEncryption key defined in QvxAppSettings.config file</param>
        /// <returns><c>true</c> if enabled, <c>false</c> otherwise</returns
        public bool IsEncryptionEnabled(IConnectionProperties connectionProperties)
        {
            return encryptionSettings.IsEncryptionEnabled(connectionProperties);
        }

        public string Encrypt(string value)
        {
            // Null or empty values pass through without touching key storage.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // With a process name of "Conn", the pair is read from the entries "ConnKey" and
            // "ConnIV" under the resource name.
            var currentKey = encryptionKeyStorage.GetSymmetricKey(encryptionSettings.EncryptionResourceName, encryptionSettings.EncryptionProcessName + "Key");
            var currentIV = encryptionKeyStorage.GetSymmetricKey(encryptionSettings.EncryptionResourceName, encryptionSettings.EncryptionProcessName + "IV");
            // If either entry is missing, a fresh AES key and IV are generated and both are saved,
            // so values encrypted under an earlier pair no longer decrypt.
            if (currentKey == null || currentIV == null)
            {
                var keyMan = new AesManaged();
                currentKey = Convert.ToBase64String(keyMan.Key);
                currentIV = Convert.ToBase64String(keyMan.IV);
                encryptionKeyStorage.SaveSymmetricKey(currentKey, encryptionSettings.EncryptionResourceName, encryptionSettings.EncryptionProcessName + "Key");
                encryptionKeyStorage.SaveSymmetricKey(currentIV, encryptionSettings.EncryptionResourceName, encryptionSettings.EncryptionProcessName + "IV");
            }

            var newValue = computeHash.AddHashedValueToString(sha256, value);
            value = symmetricEncryption.EncryptData(newValue, currentKey, currentIV);

            return value;
        }

        public string Decrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var currentKey = encryptionKeyStorage.GetSymmetricKey(encryptionSettings.EncryptionResourceName, encryptionSettings.EncryptionProcessName + "Key");
            var currentIV = encryptionKeyStorage.GetSymmetricKey(encryptionSettings.EncryptionResourceName, encryptionSettings.EncryptionProcessName + "IV");
            // Without a stored key and IV nothing can be decrypted, so an empty string is returned
            // instead of throwing.
            if (currentKey == null || currentIV == null)
            {
                return string.Empty; // needs encrypting the user's password again
            }

            value = symmetricEncryption.DecryptData(value, currentKey, currentIV);
            // A failed decryption or a hash mismatch also ends as an empty string, since both
            // helpers return empty on failure.
            return computeHash.RetrieveOriginalString(sha256, value);
        }

        public string EncryptWithKey(string value, string key)
        {
            return Encrypt(value);
        }

        public string DecryptWithKey(string value, string key)
        {
            return Decrypt(value);
        }
    }
}
