/*
 * Checks the byte output of QvxDataPipeWriter by comparing it with a record stream built by hand.
 * Each test fills a completed BlockingCollection of rows, lets Write drain it, and compares the
 * target stream with Expected(). The tests cover four cases: plain typed writing, field metadata
 * that arrives only after Write has started, a second writer running while the first one is
 * converting a value, and a value that cannot be converted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Connectors.SDK.Common.Qvx;
using IxroRa.Qvx.QvxLibrary;
using Xunit;

namespace Tests.Sdk
{
    public class QvxDataPipeWriterTests
    {
        /// <summary>
        /// The seven fields match the seven columns of Values and Expected() by position. The last
        /// field has an unknown type and only a 2-byte width, which Expected() writes as a short.
        /// </summary>
        private static List<QvxField> Fields() => new List<QvxField>
        {
            new QvxField("text", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA),
            new QvxField("long", QvxFieldType.QVX_INTEGER, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA),
            new QvxField("short", QvxFieldType.QVX_SIGNED_INTEGER, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA),
            new QvxField("byte", QvxFieldType.QVX_UNSIGNED_INTEGER, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA),
            new QvxField("real", QvxFieldType.QVX_IEEE_REAL, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA),
            new QvxField("date", QvxFieldType.QVX_DATE_DUAL, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA),
            new QvxField("int2", QvxFieldType.QVX_UNKNOWN, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA) { ByteWidth = 2 }
        };

        /// <summary>
        /// CompleteAdding ends the enumeration once the given rows are taken, so Write returns
        /// instead of waiting for more rows.
        /// </summary>
        private static BlockingCollection<object[]> Rows(params object[][] rows)
        {
            var collection = new BlockingCollection<object[]>();
            foreach (var row in rows) collection.Add(row);
            collection.CompleteAdding();
            return collection;
        }

        private static byte[] Expected()
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // Each row starts with 0x1E. Each field then has a flag byte, and 0 is followed by the
            // value.
            w.Write((byte)0x1E);
            // Text is written as an Int32 length (3) and then its UTF-8 bytes.
            w.Write((byte)0); w.Write(3); w.Write(Encoding.UTF8.GetBytes("abc"));
            w.Write((byte)0); w.Write(5L);
            // The string "-2" from Values must come out as a signed 16-bit value.
            w.Write((byte)0); w.Write((short)-2);
            w.Write((byte)0); w.Write((byte)7);
            w.Write((byte)0); w.Write(1.5);
            // The dual date value 2.5 is the OLE automation date of the noon DateTime in Values:
            // two whole days plus half a day. Its text form is null-terminated.
            w.Write((byte)6); w.Write(2.5); w.Write(Encoding.UTF8.GetBytes("1900-01-01")); w.Write((byte)0);
            w.Write((byte)0); w.Write((short)300);
            w.Write((byte)0x1E);
            // The all-null row writes only a flag byte of 1 for each of its seven fields.
            for (int i = 0; i < 7; i++) w.Write((byte)1);
            w.Write((byte)0x1C);
            return stream.ToArray();
        }

        /// <summary>
        /// Several values are strings or wider types, so converting them to their field's type is
        /// part of what the tests check.
        /// </summary>
        private static readonly object[] Values = { "abc", 5L, "-2", (byte)7, "1.5", new DateTime(1900, 1, 1, 12, 0, 0), 300 };

        [Fact]
        public void Writes_a_row_of_each_target_type_and_a_row_of_nulls()
        {
            var stream = new MemoryStream();
            var writer = new QvxDataPipeWriter(stream, Fields());

            writer.Write(Rows(Values, new object[7]), CancellationToken.None);

            Assert.Null(writer.WriteException);
            Assert.Equal(Expected(), stream.ToArray());
        }

        [Fact]
        public void Pending_headers_hold_the_rows_until_the_field_metadata_arrives()
        {
            var stream = new MemoryStream();
            var writer = new QvxDataPipeWriter(stream, null, fieldHeadersPending: true);

            var write = Task.Run(() => writer.Write(Rows(Values, new object[7]), CancellationToken.None));
            // The write must still be blocked after 200 ms because no field metadata has arrived
            // yet.
            Assert.False(write.Wait(200));
            writer.InitializeFieldMetadata(Fields());
            Assert.True(write.Wait(5000));

            Assert.Equal(Expected(), stream.ToArray());
        }

        /// <summary>A text value whose conversion runs another writer's whole transfer, as a second writer at the same time would.</summary>
        private sealed class OtherTransfer
        {
            internal readonly MemoryStream Stream = new MemoryStream();
            /// <summary>
            /// The nested transfer runs inside the outer writer's text conversion of field 0, so
            /// both transfers are in progress at the same time.
            /// </summary>
            public override string ToString()
            {
                new QvxDataPipeWriter(Stream, Fields()).Write(Rows(Values, new object[7]), CancellationToken.None);
                return "abc";
            }
        }

        [Fact]
        public void Two_writers_at_once_each_send_their_own_rows()
        {
            var stream = new MemoryStream();
            var other = new OtherTransfer();
            var row = (object[])Values.Clone();
            row[0] = other;

            new QvxDataPipeWriter(stream, Fields()).Write(Rows(row, new object[7]), CancellationToken.None);

            Assert.Equal(Expected(), other.Stream.ToArray());
            Assert.Equal(Expected(), stream.ToArray());
        }

        [Fact]
        public void A_value_that_does_not_fit_its_type_is_kept_as_the_write_exception_and_leaves_no_bytes_behind()
        {
            var stream = new MemoryStream();
            var writer = new QvxDataPipeWriter(stream, Fields());

            // "five" cannot become the long field, so the row fails at field 1 after "abc" has
            // already been converted.
            writer.Write(Rows(new object[] { "abc", "five", null, null, null, null, null }), CancellationToken.None);

            Assert.Contains("five", writer.WriteException.InnerException.Message);

            // The same writer is reused here. The exact match shows that the failed row left no
            // partial bytes in the stream.
            writer.Write(Rows(Values, new object[7]), CancellationToken.None);
            Assert.Equal(Expected(), stream.ToArray());
        }
    }
}
