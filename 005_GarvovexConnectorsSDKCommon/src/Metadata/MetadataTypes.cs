using IxroRa.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using Commons = Garvovex.Connectors.SDK.Common;
using DataContracts = Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Pairs a source type with the target type it maps to. QvxTargetTypeConfigurationName is not
    /// set by the constructor and stays null until assigned.
    /// </summary>
    public class TypeMappingInfo
    {
        public TypeMappingInfo(Commons.Metadata.SourceTypeMetadata sourceType, Commons.Metadata.QvxTargetTypeMetadata qvxTargetType)
        {
            SourceType = sourceType;
            QvxTargetType = qvxTargetType;
        }

        /// <summary>
        /// Holds metadata related to the source type associated with the field
        /// </summary>
        public SourceTypeMetadata SourceType { get; set; }

        /// <summary>
        /// Provides the configured type to which this SourceType has been mapped to 
        /// </summary>
        public string QvxTargetTypeConfigurationName { get; set; }

        /// <summary>
        /// Holds metadata on the mapped IxroRa type
        /// </summary>
        public QvxTargetTypeMetadata QvxTargetType { get; set; }
    }

    public class SourceTypeMetadata
    {
        /// <summary>
        /// Only name, length, format and custom properties are required; min and max default to
        /// null and IsBit to false. The customProperties list is stored as the same reference, so
        /// later changes to it show through here.
        /// </summary>
        public SourceTypeMetadata(string name, int length, string format, IList<Commons.DataContracts.NameValuePair> customProperties, string minValue = null, string maxValue = null)
        {
            Name = name;
            Length = length;
            Format = format;
            CustomProperties = customProperties;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        /// <summary>
        /// Source Type Name retrieved from the source database
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Source type length as retrieved from the source database
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Optional, and if present, contains the formatting to be applied to the type. E.g:
        /// Source Type -> Age int(10) will give its format as empty
        /// Source Type -> Interval day(4) to second(3) will give its format as d to s(3)
        /// 
        /// For TimeInterval, it provides 2 values separated by a comma, in the order of YEAR/MONTH, DAY, HOUR, MINUTE, SECOND
        /// Offset1 can be any of 'Y' (for YEAR), 'M' (for MONTH) or 'D'(for DAY).
        /// Offset2 can be 'H' (for HOUR),'MI' (for MINUTE) or 'S' (for SECOND).
        /// E.g: 
        /// 'D' : means the interval starts from DAY and continues till end, which for Vertica is SECONDS
        /// 'H','S' : means the interval starts from HOUR and ends at SECOND.
        /// 'M','H': means the interval starts from Month and ends at HOUR.
        /// 'Y' : means the interval starts from YEAR and ends at YEAR.
        /// 'Y','Y' : means the interval starts from YEAR and ends at SECOND - different from the above example
        /// 
        /// These values are in the QVX format for TimeIntervals
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Optional. If present, contains the actual properties collection for the type.
        /// E.g: PostgreSQL
        ///         Source Type - numeric(8,2) would contain the custom properties
        ///         NumericPrecision customProperty containing the value as 8
        ///         NumericScale containing value 2
        /// </summary>
        public IList<Garvovex.Connectors.SDK.Common.DataContracts.NameValuePair> CustomProperties { get; set; }

        /// <summary>
        /// Optional. If present, contains the minimum allowed value for the field.These values need to match the QVX format for this type.
        /// </summary>
        public string MinValue { get; set; }

        /// <summary>
        /// Optional. If present, contains the maximum allowed value for the field.These values need to match the QVX format for this type.
        /// </summary>
        public string MaxValue { get; set; }

        /// <summary>
        /// True if the type is 'BIT'
        /// </summary>
        public bool IsBit { get; set; }
    }

    public class QvxTargetTypeMetadata
    {
        /// <summary>
        /// maxSizeBytes is stored in Length and defaults to 0 for types whose length has no
        /// meaning. FieldFormat is not set here and starts as null.
        /// </summary>
        public QvxTargetTypeMetadata(QvxFieldType type,
                                     FieldAttrType attrType,
                                     QvxNullRepresentation nullRepresentation,
                                     int maxSizeBytes = 0)
        {
            Type = type;
            AttrType = attrType;
            NullRepresentation = nullRepresentation;
            Length = maxSizeBytes;
        }

        /// <summary>
        /// IxroRa Field Type for this type
        /// </summary>
        public QvxFieldType Type { get; set;  }

        /// <summary>
        /// IxroRa AType for this type
        /// </summary>
        public FieldAttrType AttrType { get; set; }

        public QvxNullRepresentation NullRepresentation { get; set; }

        /// <summary>
        /// Optional. The default IxroRa Format for this type.
        /// </summary>
        public string FieldFormat { get; set;  }

        /// <summary>
        /// For STRING types, indicates the field length - always populated for (N)Char type fields which are considered as STRING due to their fixed length
        /// Meaningless for other types, unless they are considered as STRING due to length, like BINARY types with no defined length.
        /// </summary>
        public int Length { get; set; }
    }
}
