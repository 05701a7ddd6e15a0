namespace Garvovex.Connectors.SDK.Common.Encryption
{
    /// <summary>
    /// Provides encryption key storage and retrieval
    /// </summary>
    public interface IEncryptionKeyStorage
    {
        /// <summary>
        /// Save symmetric key in the storage
        /// </summary>
        /// <param name="key">symmetric key</param>
        /// <param name="resourceName">Name of process that encrypted info.</param>
        /// <param name="userName">Name of person ecrypting info.</param>
        /// <remarks>Key will be encrypted before saving, except if location if development.</remarks>
        void SaveSymmetricKey(string key, string resourceName, string userName);

        /// <summary>
        /// Gets symmetric key in the storage
        /// </summary>
        /// <param name="resourceName">name of process that encrypted info</param>
        /// <param name="userName">name of person ecrypting info</param>
        string GetSymmetricKey(string resourceName, string userName);
    }
}
