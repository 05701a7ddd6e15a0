using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// A name-value pair whose value may be kept with the credentials instead of the connection
    /// string.
    /// </summary>
    [DataContract]
    public class EncryptableNameValuePair : NameValuePair
    {
        public EncryptableNameValuePair(string name, string value, bool encrypt = false) : base(name, value)
        {
            Encrypt = encrypt;
        }

        [DataMember(Name = "encrypt")]
        public bool Encrypt { get; set; }
    }
}
