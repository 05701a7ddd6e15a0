using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Qvx
{
    /// <summary>
    /// QvxField with extra data fields
    /// </summary>
    public class ExtendedQvxField : QvxField
    {
        /// <summary>
        /// source type
        /// </summary>
        public SourceTypeMetadata SourceType { get; internal set; }

        /// <summary>
        /// Extended field model with source type information
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="type"></param>
        /// <param name="nullRepresentation"></param>
        /// <param name="attrType"></param>
        public ExtendedQvxField(string fieldName, QvxFieldType type, QvxNullRepresentation nullRepresentation, FieldAttrType attrType = FieldAttrType.UNKNOWN)
        : base(fieldName, type, nullRepresentation, attrType)
        {
        }

    }
}
