namespace Garvovex.Connectors.SDK.Common.Encryption
{
    /// <summary>
    /// Performs data encryption and decryption
    /// </summary>
    public interface ISymmetricEncryption
    {
        /// <summary>
        /// Encrypts data
        /// </summary>
        /// <param name="data">data to be encrypted</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">intialization vector</param>
        /// <returns>Base64 encoded encrypted data in string format</returns>
        string EncryptData(string data, string key, string iv);

        /// <summary>
        /// Decrypts data
        /// </summary>
        /// <param name="data">encrypted data</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">intialization vector</param>
        /// <returns>decrypted data string format</returns>
        string DecryptData(string data, string key, string iv);
    }
}
