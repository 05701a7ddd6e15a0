/*
 * Performs AES encryption and decryption of strings with a caller-supplied Base64 key and IV,
 * returning Base64 ciphertext and plain text. Both methods catch every exception, log it and
 * return an empty string, so callers see failure only as an empty result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Garvovex.Connectors.SDK.Common.Properties;

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    public class SymmetricEncryption : ISymmetricEncryption
    {
        public string EncryptData(string data, string key, string iv)
        {
            try
            {
                byte[] byteKey = Convert.FromBase64String(key);
                byte[] byteIV = Convert.FromBase64String(iv);
                byte[] encrypted = null;

                // AesManaged defaults to CBC mode with PKCS7 padding, so once decoded the key must
                // be 16, 24 or 32 bytes and the IV 16 bytes.
                using (var myAes = new AesManaged())
                {
                    myAes.Key = byteKey;
                    myAes.IV = byteIV;

                    ICryptoTransform encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);

                    using (var msEncrypt = new MemoryStream())
                    {
                        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            // Leaving this block disposes the writer and then the crypto stream,
                            // which writes the final padded block. Reading the memory stream
                            // before that would lose the last block.
                            swEncrypt.Write(data);
                        }

                        encrypted = msEncrypt.ToArray();
                    }
                }

                return Convert.ToBase64String(encrypted);
            }
            catch (Exception ex)
            {
                LoggingService.GetLog().Error(ex.Message);
                return string.Empty;
            }
        }

        public string DecryptData(string data, string key, string iv)
        {
            try
            {
                // Invalid Base64, a wrong key or IV, or corrupt data usually surface as exceptions
                // here, including padding errors raised while reading.
                byte[] byteData = Convert.FromBase64String(data);
                byte[] byteKey = Convert.FromBase64String(key);
                byte[] byteIV = Convert.FromBase64String(iv); ;
                string decryptedData = null;

                using (var myAes = new AesManaged())
                {
                    myAes.Key = byteKey;
                    myAes.IV = byteIV;

                    ICryptoTransform decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);

                    using (var msDecrypt = new MemoryStream(byteData))
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            // StreamReader decodes the text with its default encoding detection,
                            // which matches the UTF-8 the writer produced.
                            decryptedData = srDecrypt.ReadToEnd();
                        }
                    }
                }

                return decryptedData;
            }
            catch (Exception ex)
            {
                LoggingService.GetLog().Error(string.Format(LocalizableResourcesUI.SymmetircDecryptionFailed, ex.Message));
                return string.Empty;
            }
        }
    }
}
