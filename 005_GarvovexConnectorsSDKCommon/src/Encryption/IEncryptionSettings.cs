using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    /// <summary>
    /// Connector encryption settings
    /// </summary>
    public interface IEncryptionSettings
    {
        /// <summary>
        /// Determine if encryption is enabled
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <returns>True if encryption is enabled, false otherwise.</returns>
        bool IsEncryptionEnabled(IConnectionProperties connectionProperties);

        /// <summary>
        /// resource name used for encryption with in the connector
        /// </summary>
        string EncryptionResourceName { get; }

        /// <summary>
        /// process name used for encryption with in the connector
        /// </summary>
        string EncryptionProcessName { get; }
    }
}
