/*
 * Describes one column of a QVX table: its name, value type, null handling and display format.
 * Setting Type also picks the matching Extent. Transmit writes the column as a QvxFieldHeader XML
 * element inside the table header that QvxTable.Transmit produces. Only members marked DataMember,
 * including the internal FieldFormat, take part in data contract serialization. Extent is
 * excluded, and FormatString and ByteWidth carry no attribute.
 */
using System.Xml;

namespace IxroRa.Qvx.QvxLibrary
{
    [System.Runtime.Serialization.DataContract]
    public class QvxField
    {
		[System.Runtime.Serialization.DataMember(Name = "qName")]
		public string FieldName { get; set; }

        private QvxFieldType _type;
        [System.Runtime.Serialization.DataMember(Name = "fieldType")]
        public QvxFieldType Type
        {
			get { return _type; }
			// Setting Type also sets Extent: numeric types are fixed, text is counted, the duals use
			// the special form. Any other type throws, so a new type needs a case here.
			set
			{
				_type = value;
				switch (value)
				{
					case QvxFieldType.QVX_SIGNED_INTEGER:
					case QvxFieldType.QVX_IEEE_REAL:
					case QvxFieldType.QVX_SIGNED_LONG:
					case QvxFieldType.QVX_SIGNED_SHORT:
					case QvxFieldType.QVX_SIGNED_BYTE:
					case QvxFieldType.QVX_INTEGER:
					case QvxFieldType.QVX_UNSIGNED_INTEGER:
					case QvxFieldType.QVX_UNKNOWN:
						Extent = QvxFieldExtent.QVX_FIX;
						break;
					case QvxFieldType.QVX_TEXT:
						Extent = QvxFieldExtent.QVX_COUNTED;
						break;
					case QvxFieldType.QVX_QV_DUAL:
					case QvxFieldType.QVX_DATE_DUAL:
						Extent = QvxFieldExtent.QVX_QV_SPECIAL;
						break;
					default:
						throw new System.Exception("Please add appropreate Extent value for new QVX Field type");
				}
			}
        }

        [System.Runtime.Serialization.DataMember(Name = "nullRepresentation")]
        public QvxNullRepresentation NullRepresentation {get;set;}

		[System.Runtime.Serialization.IgnoreDataMember]
        internal QvxFieldExtent Extent { get; set; }

		[System.Runtime.Serialization.DataMember(Name = "fieldFormat")]
        internal QvxFieldFormat FieldFormat { get; set; }

        /// <summary>
        /// Written as the Fmt element only when non-empty; SetFormat is the public way to set it.
        /// </summary>
        internal string FormatString { get; set; }

        /// <summary>
        /// Byte width of a QVX_UNKNOWN column: the length its target type is configured with.
        /// </summary>
        public int ByteWidth { get; set; } = 4;

		/// <summary>
		/// Leaves Type at its enum default and Extent at QVX_COUNTED, since the Type setter never
		/// runs here.
		/// </summary>
		internal QvxField()
		{
			SetDefaultValues();
        }

        public QvxField(string fieldName, QvxFieldType type, QvxNullRepresentation nullRepresentation, FieldAttrType attrType = FieldAttrType.UNKNOWN)
        {
            // This call must come first. It creates FieldFormat, which the last line assigns into,
            // and its COUNTED Extent is then replaced by the Type setter.
            SetDefaultValues();
            FieldName = fieldName;
            Type = type;
            NullRepresentation = nullRepresentation;
            FieldFormat.Type = attrType;
        }

        public void SetFormat(string format)
        {
            // A null or blank format is ignored, so any earlier format stays in force.
            if (!string.IsNullOrWhiteSpace(format))
                this.FormatString = format;
        }

        public void SetFieldAttributeType(FieldAttrType attributeType)
        {
            FieldFormat.Type = attributeType;
        }

		private void SetDefaultValues()
		{
			Extent = QvxFieldExtent.QVX_COUNTED;
			FieldFormat = new QvxFieldFormat();
			FieldFormat.nDec = 0;
		}
		internal void Transmit(XmlWriter writer)
		{
            writer.WriteStartElement("QvxFieldHeader");
            writer.WriteElementString("FieldName", this.FieldName);
            writer.WriteElementString("Type", this.Type.ToString());
            writer.WriteElementString("Extent", this.Extent.ToString());
            writer.WriteElementString("NullRepresentation", this.NullRepresentation.ToString());
            // ByteWidth follows the type as the data writer writes it: 8 for real, long, dual and
            // integer, 2 for signed integer and short, 1 for byte and unsigned integer, the
            // configured length for unknown; text falls to the default of 4.
            switch (Type)
            {
                case QvxFieldType.QVX_IEEE_REAL:
                case QvxFieldType.QVX_SIGNED_LONG:
                case QvxFieldType.QVX_QV_DUAL:
                case QvxFieldType.QVX_INTEGER:
                    writer.WriteElementString("ByteWidth", "8");
                    break;
                case QvxFieldType.QVX_SIGNED_INTEGER:
                case QvxFieldType.QVX_SIGNED_SHORT:
                    writer.WriteElementString("ByteWidth", "2");
                    break;
                case QvxFieldType.QVX_UNKNOWN:
                    writer.WriteElementString("ByteWidth", ByteWidth.ToString());
                    break;
                case QvxFieldType.QVX_SIGNED_BYTE:
                case QvxFieldType.QVX_UNSIGNED_INTEGER:
                    writer.WriteElementString("ByteWidth", "1");
                    break;
                // QVX_TEXT and QVX_DATE_DUAL have no case above and land here.
                default:
                    writer.WriteElementString("ByteWidth", "4");
                    break;
            }
            writer.WriteStartElement("FieldFormat");
            writer.WriteElementString("Type", this.FieldFormat.Type.ToString());
            writer.WriteElementString("nDec", this.FieldFormat.nDec.ToString());
            // Fmt is optional inside FieldFormat. Type and nDec are always written, with nDec as 0
            // unless it was changed.
            if (!string.IsNullOrEmpty(this.FormatString))
                writer.WriteElementString("Fmt", this.FormatString);
            writer.WriteEndElement();
            writer.WriteEndElement();
		}

        public QvxField Copy()
        {
            // The copy is rebuilt through the public constructor, so FormatString, nDec and
            // ByteWidth are not carried over. The copy has no Fmt, nDec 0 and ByteWidth 4.
            var field = new QvxField(this.FieldName, this.Type, this.NullRepresentation, this.FieldFormat.Type);
            return field;
        }
	}
}
