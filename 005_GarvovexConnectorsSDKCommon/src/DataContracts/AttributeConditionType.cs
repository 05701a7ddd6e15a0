/*
 * Enumerates attribute condition kinds; DataContract serialization writes each one as its explicit
 * EnumMember Value text, so the serialized form does not depend on the member's numeric order.
 */
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    [DataContract]
    public enum AttributeConditionType
    {
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "TrueWhenEquals")]
        TrueWhenEquals,
        [EnumMember(Value = "FalseWhenEquals")]
        FalseWhenEquals,
        [EnumMember(Value = "TrueWhenAny")]
        TrueWhenAny,
        [EnumMember(Value = "FalseWhenAny")]
        FalseWhenAny,
        [EnumMember(Value = "Custom")]
        Custom
    }
}
