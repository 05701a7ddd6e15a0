/*
 * Tells a single-field table key from a compound one, serialized by EnumMember text.
 */
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    [DataContract]
    public enum TableKeyType
    {
        [EnumMember(Value = "Single")]
        Single,

        [EnumMember(Value = "CompoundKey")]
        CompoundKey
    }
}
