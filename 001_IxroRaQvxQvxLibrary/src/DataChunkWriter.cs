/*
 * Turns row arrays from a bounded collection into DataChunk messages. WriteRows takes items as
 * they arrive, unpacks RowBatch items, encodes each row through EncodeRow and EncodeValue, and
 * sends a chunk through WriteChunk each time its encoded rows reach the byte threshold; whatever
 * is left is sent at the end. The returned WriteRowInfo counts the rows taken and the bytes sent,
 * or marks the writing as cancelled.
 */
namespace IxroRa.Qvx.QvxLibrary
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;
    using Garvovex.Proto;
    using Grpc.Core;
    using IxroRa.Qvx.QvxLibrary.Logging;

    /// <summary>
    /// Writes the rows of a data request to the response stream, in chunks that stay well below gRPC's default
    /// 4 MB message limit. Each value is encoded by the type of its field (see DataChunk in the schema).
    /// </summary>
    public class DataChunkWriter
    {
        /// <summary>
        /// This is a 1 MiB threshold on the summed row sizes. It is checked after each row is
        /// added, so a chunk can end slightly above it, by up to one row.
        /// </summary>
        private const int MaxChunkBytes = 1024 * 1024;

        /// <summary>
        /// Holds one entry per column. Its order sets the value positions in every encoded row.
        /// </summary>
        private readonly List<FieldInfo> fieldInfos;
        private readonly GrpcConfigInfo grpcConfigInfo;
        private readonly EngineCallContext engineCallContext;

        public DataChunkWriter(List<FieldInfo> fieldInfos, GrpcConfigInfo grpcConfigInfo, EngineCallContext engineCallContext)
        {
            this.fieldInfos = fieldInfos;
            this.grpcConfigInfo = grpcConfigInfo;
            this.engineCallContext = engineCallContext;
        }

        /// <summary>
        /// Writes rows until the collection is completed; a cancelled token ends the writing as Cancelled.
        /// An item holding one RowBatch stands for the batch's rows.
        /// </summary>
        public async Task<WriteRowInfo> WriteRows(IServerStreamWriter<DataChunk> responseStream, BlockingCollection<object[]> rows, CancellationToken cancellationToken)
        {
            var writeRowInfo = new WriteRowInfo();
            var chunk = new DataChunk();
            int chunkBytes = 0;
            try
            {
                // Blocks until a row arrives. The loop ends once CompleteAdding has been called
                // and the collection is empty. A cancelled token throws
                // OperationCanceledException.
                foreach (object[] item in rows.GetConsumingEnumerable(cancellationToken))
                {
                    // Only a one-element item whose value is a RowBatch is unpacked. Any other
                    // item, including a one-column row holding another type, is written as a
                    // single row.
                    var batch = item.Length == 1 ? item[0] as RowBatch : null;
                    foreach (object[] row in batch != null ? batch.Rows : new List<object[]> { item })
                    {
                        DataChunk.Types.Row encodedRow = this.EncodeRow(row);
                        chunk.Rows.Add(encodedRow);
                        // For example, with 200-byte rows, 5242 rows sum to 1048400, which is
                        // below 1048576; the 5243rd row brings the sum to 1048600, so a chunk of
                        // 5243 rows is sent.
                        chunkBytes += encodedRow.CalculateSize();
                        writeRowInfo.TotalRows++;
                        if (chunkBytes >= MaxChunkBytes)
                        {
                            writeRowInfo.BytesLoaded += await WriteChunk(responseStream, chunk);
                            // Starts a fresh message, so no rows are added to the one already
                            // passed to WriteAsync.
                            chunk = new DataChunk();
                            chunkBytes = 0;
                        }
                    }
                }

                // Sends the remaining rows. An empty collection writes no chunk at all.
                if (chunk.Rows.Count > 0)
                {
                    writeRowInfo.BytesLoaded += await WriteChunk(responseStream, chunk);
                }
            }
            catch (OperationCanceledException)
            {
                QvxLogger.Info($"Writing rows cancelled after {writeRowInfo.TotalRows} rows", this.engineCallContext);
                // Rows held in the partly filled chunk are not sent.
                writeRowInfo.Cancelled = true;
            }

            return writeRowInfo;
        }

        private static async Task<ulong> WriteChunk(IServerStreamWriter<DataChunk> responseStream, DataChunk chunk)
        {
            await responseStream.WriteAsync(chunk);
            // Measures the whole encoded message, so the result is a little more than the
            // chunkBytes sum, which leaves out each row's framing inside the message.
            return (ulong)chunk.CalculateSize();
        }

        private DataChunk.Types.Row EncodeRow(object[] row)
        {
            var encodedRow = new DataChunk.Types.Row();
            for (int i = 0; i < this.fieldInfos.Count; i++)
            {
                // Rows shorter than the field list are padded with nulls. Values beyond the field
                // count are dropped.
                encodedRow.Values.Add(this.EncodeValue(i < row.Length ? row[i] : null, this.fieldInfos[i]));
            }

            return encodedRow;
        }

        /// <summary>
        /// A dual gives its text and, where it has one, its number; blank text in a non-text field is null.
        /// Dates are sent as their day number (days since 1899-12-30), intervals in days.
        /// </summary>
        private DataChunk.Types.Value EncodeValue(object value, FieldInfo fieldInfo)
        {
            var encoded = new DataChunk.Types.Value();
            FieldType fieldType = fieldInfo.FieldAttributes.Type;
            // The order of these checks matters. Null comes first, and a dual keeps its text
            // before anything else is tried. Ascii fields come before the blank check, so a blank
            // string stays as text there. In numeric fields, a blank string becomes null.
            if (value == null || value is DBNull)
            {
                encoded.IsNull = true;
            }
            else if (fieldInfo.SemanticType == SemanticType.Dual)
            {
                encoded.Text = ToText(value);
                if (TryGetNumber(value, out double number))
                    encoded.Number = number;
            }
            else if (fieldType == FieldType.Ascii)
            {
                encoded.Text = ToText(value);
            }
            else if (value is string text && string.IsNullOrWhiteSpace(text))
            {
                encoded.IsNull = true;
            }
            else if (fieldType == FieldType.Integer)
            {
                // Convert.ToInt64 rounds a double half to even, so 2.5 becomes 2 and 3.5 becomes
                // 4. A string must hold a whole number.
                encoded.Integer = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            else if (TryGetNumber(value, out double number))
            {
                encoded.Number = number;
            }
            else
            {
                // Reached, for example, for a bool or char in a numeric field, or for text that
                // does not parse.
                throw new FormatException($"Field {fieldInfo.Name}: the value '{value}' is not a number");
            }

            return encoded;
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case byte[] bytes:
                    return Convert.ToBase64String(bytes);
                // Must come before IFormattable, which DateTime also implements; otherwise the
                // general format would be used instead of the round-trip "o" format.
                case DateTime dateTime:
                    return dateTime.ToString("o", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    // The invariant culture keeps the decimal point independent of the thread
                    // culture.
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        private static bool TryGetNumber(object value, out double number)
        {
            switch (value)
            {
                case DateTime dateTime:
                    number = dateTime.ToOADate();
                    return true;
                case TimeSpan timeSpan:
                    // For example, 36 hours gives 1.5.
                    number = timeSpan.TotalDays;
                    return true;
                case string text:
                    // Float style allows exponents, so "1e3" gives 1000. It does not allow
                    // thousands separators, so "1,000" fails.
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                case bool _:
                case char _:
                    number = 0;
                    return false;
                case IConvertible convertible:
                    number = convertible.ToDouble(CultureInfo.InvariantCulture);
                    return true;
                default:
                    number = 0;
                    return false;
            }
        }
    }
}
