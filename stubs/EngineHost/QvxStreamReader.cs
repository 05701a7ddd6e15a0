// STAND-IN: part of the stand-in for the engine (EngineHost), which can't be had here. It reads the QVX
// table stream that the program writes to the data pipe: the header XML ending in one 0x00, then records
// (0x1E, then per field a null indicator 0x01, or 0x00 and the value) and 0x1C at the end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Stubs.Engine
{
    /// <summary>
    /// One field of the header: its name and the layout its values take.
    /// </summary>
    public class QvxStreamField
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Extent { get; set; }
        public int ByteWidth { get; set; }
    }

    /// <summary>
    /// A table read from a QVX stream; Complete tells whether the end mark 0x1C came.
    /// </summary>
    public class QvxStreamTable
    {
        public string TableName { get; set; }
        public List<QvxStreamField> Fields { get; } = new List<QvxStreamField>();
        public List<object[]> Rows { get; } = new List<object[]>();
        public bool Complete { get; set; }
    }

    public static class QvxStreamReader
    {
        private const int RecordSeparator = 0x1E;
        private const int FileSeparator = 0x1C;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Reads the header and the records until 0x1C or the end of the stream. Values are laid out as the
        /// program's data writer writes them: TEXT as a 4-byte little-endian byte count and UTF-8; IEEE_REAL an
        /// 8-byte double; INTEGER, SIGNED_INTEGER, UNSIGNED_INTEGER and UNKNOWN little-endian integers of the
        /// header's ByteWidth; DATE_DUAL a tag instead of the indicator (6: double and text, 4: text; text ends
        /// in 0x00); any other type as TEXT. A dual gives its text.
        /// </summary>
        public static QvxStreamTable Read(Stream stream)
        {
            var table = ReadHeader(stream);
            while (true)
            {
                int mark = stream.ReadByte();
                if (mark == -1)
                    return table;
                if (mark == FileSeparator)
                {
                    table.Complete = true;
                    return table;
                }
                if (mark != RecordSeparator)
                    throw new InvalidDataException(string.Format("Record {0}: 0x1E expected, got 0x{1:X2}.", table.Rows.Count, mark));
                var row = new object[table.Fields.Count];
                for (int i = 0; i < row.Length; i++)
                    row[i] = ReadValue(stream, table.Fields[i]);
                table.Rows.Add(row);
            }
        }

        private static QvxStreamTable ReadHeader(Stream stream)
        {
            var bytes = new MemoryStream();
            int b;
            while ((b = ReadByte(stream)) != 0)
                bytes.WriteByte((byte)b);
            var text = Utf8.GetString(bytes.ToArray()).TrimStart('\uFEFF');
            var document = new XmlDocument { XmlResolver = null };
            document.LoadXml(text);
            var root = document.DocumentElement;
            var table = new QvxStreamTable { TableName = root["TableName"]?.InnerText };
            foreach (XmlElement field in root["Fields"].GetElementsByTagName("QvxFieldHeader"))
                table.Fields.Add(new QvxStreamField
                {
                    Name = field["FieldName"]?.InnerText,
                    Type = field["Type"]?.InnerText,
                    Extent = field["Extent"]?.InnerText,
                    ByteWidth = int.Parse(field["ByteWidth"]?.InnerText ?? "0")
                });
            return table;
        }

        private static object ReadValue(Stream stream, QvxStreamField field)
        {
            int indicator = ReadByte(stream);
            if (indicator == 1)
                return null;
            if (field.Type == "QVX_DATE_DUAL")
            {
                if (indicator == 6)
                    ReadBytes(stream, 8);
                else if (indicator != 4)
                    throw new InvalidDataException(string.Format("Field {0}: dual tag 0x{1:X2}.", field.Name, indicator));
                var text = new MemoryStream();
                int b;
                while ((b = ReadByte(stream)) != 0)
                    text.WriteByte((byte)b);
                return Utf8.GetString(text.ToArray());
            }
            if (indicator != 0)
                throw new InvalidDataException(string.Format("Field {0}: null indicator 0x{1:X2}.", field.Name, indicator));
            switch (field.Type)
            {
                case "QVX_IEEE_REAL":
                    return BitConverter.ToDouble(ReadBytes(stream, 8), 0);
                case "QVX_INTEGER":
                case "QVX_SIGNED_INTEGER":
                case "QVX_UNSIGNED_INTEGER":
                case "QVX_UNKNOWN":
                    var value = ReadBytes(stream, field.ByteWidth);
                    switch (field.ByteWidth)
                    {
                        case 1: return value[0];
                        case 2: return BitConverter.ToInt16(value, 0);
                        case 4: return BitConverter.ToInt32(value, 0);
                        case 8: return BitConverter.ToInt64(value, 0);
                    }
                    throw new InvalidDataException(string.Format("Field {0}: byte width {1}.", field.Name, field.ByteWidth));
                default:
                    int length = BitConverter.ToInt32(ReadBytes(stream, 4), 0);
                    return Utf8.GetString(ReadBytes(stream, length));
            }
        }

        private static int ReadByte(Stream stream)
        {
            int b = stream.ReadByte();
            if (b == -1)
                throw new EndOfStreamException("The QVX stream ends inside the header or a record.");
            return b;
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException("The QVX stream ends inside a value.");
                read += n;
            }
            return buffer;
        }
    }
}
