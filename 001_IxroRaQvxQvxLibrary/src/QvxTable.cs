/*
 * Describes a table as a name and an ordered field array, with a delegate that yields its rows,
 * and writes the table's QvxTableHeader XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace IxroRa.Qvx.QvxLibrary
{
	[System.Runtime.Serialization.DataContract]
	public class QvxTable
	{
		public delegate IEnumerable<QvxDataRow> GetRowsHandler();

		[System.Runtime.Serialization.IgnoreDataMember]
		int m_MajorVersion = 1;

		[System.Runtime.Serialization.IgnoreDataMember]
		internal int MajorVersion {
			get { return m_MajorVersion; }
			set { m_MajorVersion = value; }
		}

		[System.Runtime.Serialization.IgnoreDataMember]
		internal int MinorVersion { get; set; }

		[System.Runtime.Serialization.DataMember(Name = "qName")]
		public string TableName { get; set; }

        [System.Runtime.Serialization.IgnoreDataMember]
        public QvxField[] Fields { get; set; }

        [System.Runtime.Serialization.IgnoreDataMember]
        public GetRowsHandler GetRows { get; set; }

		public QvxField this[string name]
		{
			get {
				// Lookup is case-insensitive and returns the first matching field, or null when
				// none matches.
				if (name == null || Fields == null)
					return null;
				foreach (QvxField field in Fields)
					if (string.Equals(name, field.FieldName, StringComparison.InvariantCultureIgnoreCase))
						return field;
				return null;
			}
		}

		internal void Transmit(Stream stream)
		{
			// CloseOutput false keeps the stream open after the header is written, so the caller
			// can keep writing to it. UTF8Encoding(false) writes no byte order mark.
			using (var writer = XmlWriter.Create(stream, new XmlWriterSettings {CloseOutput = false, Indent = false, Encoding = new System.Text.UTF8Encoding(false)}))
			{
				writer.WriteStartElement("QvxTableHeader");
                writer.WriteElementString("MajorVersion", this.MajorVersion.ToString());
				writer.WriteElementString("MinorVersion", this.MinorVersion.ToString());
				writer.WriteElementString("TableName", this.TableName);
				// Always 'true'; nothing on the table changes it.
				writer.WriteElementString("UsesSeparatorByte", "true");
				writer.WriteStartElement("Fields");
				// Fields must be set. Each field writes its own QvxFieldHeader, in array order.
				for (var i = 0; i < Fields.Length; ++i)
					Fields[i].Transmit(writer);
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}
	}
}
