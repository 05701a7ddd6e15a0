/*
 * Declares two string operations that both take a caller-supplied HashAlgorithm, one per
 * direction.
 */
using System.Security.Cryptography;

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    public interface IComputeHash
    {
        string AddHashedValueToString(HashAlgorithm algorithm, string originalString);
        string RetrieveOriginalString(HashAlgorithm algorithm, string hashedInput);
    }
}
