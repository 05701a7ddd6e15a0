/*
 * Lists filter kinds, each serialized by its EnumMember Value text rather than its number.
 */
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    [DataContract]
    public enum FilterType
    {
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "Raw")]
        Raw,
        [EnumMember(Value = "Metadata")]
        Metadata
    }
}
