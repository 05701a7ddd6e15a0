/*
 * Satisfies the encryption service contract without encrypting: it reports encryption as disabled
 * and hands every value back unchanged, ignoring any key argument.
 */
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    public class DummyEncryptionService : IEncryptionService
    {
        public bool IsEncryptionEnabled(IConnectionProperties connectionProperties) { return false; }

        public string Encrypt(string value)
        {
            return value;
        }

        public string Decrypt(string value)
        {
            return value;
        }

        public string EncryptWithKey(string value, string key)
        {
            return value;
        }

        public string DecryptWithKey(string value, string key)
        {
            return value;
        }
    }
}
