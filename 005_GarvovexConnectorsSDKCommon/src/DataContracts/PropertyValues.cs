/*
 * Holds plain values, encrypted values and encrypted name/value pairs as three string
 * dictionaries, and can compose the encrypted pairs into one connection-string fragment.
 */
using System.Collections.Generic;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    public class PropertyValues
    {
        /// <summary>
        /// Stores the given dictionaries as passed, without null checks.
        /// </summary>
        public PropertyValues(IDictionary<string, string> values, IDictionary<string, string> encryptedValues,
            IDictionary<string, string> encryptedNameValuePairs)
        {
            Values = values;
            EncryptedValues = encryptedValues;
            EncryptedNameValuePairs = encryptedNameValuePairs;
        }

        /// <summary>
        /// Starts with three empty dictionaries, so the composing method returns an empty string
        /// until pairs are added.
        /// </summary>
        public PropertyValues()
        {
            Values = new Dictionary<string, string>();
            EncryptedValues = new Dictionary<string, string>();
            EncryptedNameValuePairs = new Dictionary<string, string>();
        }

        public IDictionary<string,string> Values { get; private set; }
        public IDictionary<string, string> EncryptedValues { get; private set; }
        public IDictionary<string, string> EncryptedNameValuePairs { get; private set; }

        public string GetEncryptedNameValuePairsString()
        {
            // With no pairs, returns an empty string rather than a lone ';'.
            if (EncryptedNameValuePairs.Keys.Count == 0)
            {
                return string.Empty;
            }
            // A trailing ';' is added after the composed text.
            return ConnectionStringParser.Compose(EncryptedNameValuePairs) + ";";
        }
    }
}
