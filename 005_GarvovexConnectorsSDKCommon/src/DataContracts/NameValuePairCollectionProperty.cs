using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// A property whose value is a list of name-value pairs (input types keyvaluepairs and
    /// keyvaluepairsencryptable); in a connection string the pairs travel as "name=value;...".
    /// </summary>
    [DataContract]
    public class NameValuePairCollectionProperty : Property
    {
        private IList<EncryptableNameValuePair> nameValuePairs;

        public NameValuePairCollectionProperty(string name, string displayName) : base(name, displayName)
        {
            nameValuePairs = new List<EncryptableNameValuePair>();
        }

        /// <summary>
        /// Gets the pairs of the property; never null, also after deserialization.
        /// </summary>
        [DataMember(Name = "nameValuePairs")]
        public IList<EncryptableNameValuePair> NameValuePairs
        {
            get { return nameValuePairs ?? (nameValuePairs = new List<EncryptableNameValuePair>()); }
            private set { nameValuePairs = value; }
        }

        /// <summary>
        /// Checks the pairs once they are applied; throws InvalidConnectionPropertiesException.
        /// </summary>
        protected virtual void Validate()
        {
        }

        /// <summary>
        /// Applies a "name=value;..." string: with <paramref name="encrypt"/> false the pairs
        /// replace the list, else each sets (or adds) the value of the same-named pair and marks
        /// it for encryption.
        /// </summary>
        internal void ApplyPairs(string nvpString, bool encrypt)
        {
            var pairs = ConnectionStringParser.Parse(nvpString);
            if (!encrypt)
            {
                NameValuePairs.Clear();
            }

            foreach (var pair in pairs)
            {
                var nvp = NameValuePairs.FirstOrDefault(p => p.Name == pair.Key);
                if (nvp == null)
                {
                    NameValuePairs.Add(new EncryptableNameValuePair(pair.Key, pair.Value, encrypt));
                }
                else
                {
                    nvp.Value = pair.Value;
                    nvp.Encrypt = nvp.Encrypt || encrypt;
                }
            }

            if (NameValuePairs.Count > 0)
            {
                Validate();
            }
        }

        /// <summary>
        /// Composes the pairs as "name=value;..."; the values of pairs marked for encryption are
        /// left out unless <paramref name="encryptedOnly"/>, which composes only those.
        /// </summary>
        internal string ComposePairs(bool encryptedOnly)
        {
            var pairs = NameValuePairs
                .Where(nvp => !string.IsNullOrWhiteSpace(nvp.Name) && (!encryptedOnly || nvp.Encrypt))
                .Select(nvp => new KeyValuePair<string, string>(nvp.Name, encryptedOnly || !nvp.Encrypt ? nvp.Value : string.Empty))
                .ToList();
            return pairs.Count == 0 ? string.Empty : ConnectionStringParser.Compose(pairs) + ConnectionStringParser.SeparatorString;
        }

        internal override Property Clone()
        {
            var clone = new NameValuePairCollectionProperty(Name, DisplayName);
            SetFields(clone);
            return clone;
        }

        protected void SetFields(NameValuePairCollectionProperty copy)
        {
            base.SetFields(copy);
            copy.NameValuePairs = NameValuePairs.Select(nvp => new EncryptableNameValuePair(nvp.Name, nvp.Value, nvp.Encrypt) { MetadataTag = nvp.MetadataTag }).ToList();
        }
    }
}
