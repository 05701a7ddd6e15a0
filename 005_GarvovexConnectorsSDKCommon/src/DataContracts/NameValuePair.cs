using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// A name with its value, as in option lists and credential lists.
    /// </summary>
    [DataContract]
    public class NameValuePair
    {
        /// <summary>
        /// Initializes a pair whose value is its name.
        /// </summary>
        public NameValuePair(string name) : this(name, name)
        {
        }

        public NameValuePair(string name, string value)
        {
            Name = name;
            Value = value;
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        /// <summary>
        /// Comma-separated tags of the pair.
        /// </summary>
        [DataMember(Name = "metadataTag")]
        public string MetadataTag { get; set; }

        public override string ToString()
        {
            return $"{Name}={Value}";
        }
    }
}
