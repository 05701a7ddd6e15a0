/*
 * Wraps a string with an integrity hash and checks it on the way back. The stored form is Base64
 * of the hash bytes followed by the UTF-8 text.
 */
using System;
using System.Security.Cryptography;
using System.Linq;
using System.Text;

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    public class ComputeHash : IComputeHash
    {
        public string AddHashedValueToString(HashAlgorithm algorithm, string originalString)
        {
            // Null or empty input comes back unchanged, with no hash added.
            if (string.IsNullOrEmpty(originalString))
            {
                return originalString;
            }

            var bytesInput = Encoding.UTF8.GetBytes(originalString);
            return Convert.ToBase64String(algorithm.ComputeHash(bytesInput).Concat(bytesInput).ToArray());
        }

        public string RetrieveOriginalString(HashAlgorithm algorithm, string hashedInput)
        {
            try
            {
                byte[] bytesLoadedString = Convert.FromBase64String(hashedInput);
                // Takes the first 32 bytes as the hash, which fits the SHA-256 digest that
                // EncryptionService passes in. A mismatch, bad Base64 or any other exception
                // yields an empty string.
                byte[] hashValueOld = bytesLoadedString.Take(32).ToArray();
                byte[] valuebytesOld = bytesLoadedString.Skip(32).ToArray();
                string OldValue = Encoding.UTF8.GetString(valuebytesOld);
                byte[] hashToCheck = algorithm.ComputeHash(valuebytesOld);
                return hashValueOld.SequenceEqual(hashToCheck) ? OldValue : string.Empty;
            }
            catch (Exception ex)
            {
                LoggingService.GetLog().Error(ex.Message); 
                return string.Empty;
            }
        }
    }
}
