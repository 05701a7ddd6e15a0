/*
 * Encodes rows from a blocking collection into a byte stream. Each row starts with a record
 * separator byte. Most non-null fields are a one-byte null indicator followed by a little-endian
 * integer, an eight-byte double or a length-prefixed UTF-8 string, while date-dual fields start
 * with a tag byte instead. Write runs the loop, DirectQvxDataRowWrite picks an encoder for each
 * field from the base class's type and length lookups, and the Write* helpers append into the
 * shared fieldBuffer at fieldBufferIndex. WriteFieldBufferToStream sends the buffer whenever the
 * next field might not fit and once more after the last row; a file separator follows unless
 * cancelled. A failed parse raises InvalidDataException, which logs the whole row, stops the
 * transfer and is stored in WriteException rather than escaping Write.
 */
using Newtonsoft.Json;
using IxroRa.Qvx.QvxLibrary;
using IxroRa.Qvx.QvxLibrary.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Garvovex.Connectors.SDK.Common.Qvx
{
    /// <summary>
    /// Streams source rows into the pipe as binary records, staging field bytes in the writer's
    /// buffer, which is written out when full and once more at the end of Write.
    /// </summary>
    public class QvxDataPipeWriter
        : Garvovex.Connectors.Common.ConnectorDataWriterBase
    {
        /// <summary>
        /// Starts every row; DirectQvxDataRowWrite places it ahead of the row's first field.
        /// </summary>
        private const byte RecordSeparator = 0x1E; //Ascii Control character  RS, US, GS, FS
        /// <summary>
        /// Written once, after the final buffer send of a Write call that was not cancelled, to end
        /// the data.
        /// </summary>
        private const byte FileSeparator = 0x1C;



        /// <summary>
        /// Used both to size text fields with GetByteCount and to encode them, so a text field's
        /// length prefix matches its encoded bytes; the BinaryWriter is created with it too.
        /// </summary>
        internal static readonly Encoding StdEncoding = Encoding.UTF8;

        /// <summary>
        /// Each writer has its own buffer and index, so two writers can run at once. The starting
        /// size is 655360 bytes; FieldBufferResize replaces it when one field needs more.
        /// </summary>
        private byte[] fieldBuffer = new byte[5 * 128 * 1024];
        /// <summary>
        /// Next free position in fieldBuffer, which is also the count of staged bytes not yet sent;
        /// WriteFieldBufferToStream resets it to 0.
        /// </summary>
        private int fieldBufferIndex = 0;

        /// <summary>
        /// Bytes handed to the stream from fieldBuffer during the current Write; the final file
        /// separator is not counted.
        /// </summary>
        private long dataSizeBytes;
        /// <summary>
        /// Kept as given; this class never closes it.
        /// </summary>
        private readonly Stream pipeStream;


        /// <summary>
        /// Appends a 16-bit value, lowest byte first. A boxed short is used as is; any other
        /// non-null value goes through ToString and short.TryParse with the current culture. Null
        /// or whitespace text writes no data and sets the reserved indicator byte to 1, and text
        /// that does not parse raises InvalidDataException through ThrowDataParseError. Example:
        /// 300 becomes 2C 01.
        /// </summary>
        private void WriteInt16(int nonNullIndicatorIndex, object dataObject)
        {
            short tempVal;
            var hasValue = true;

            if (dataObject is short)
            {
                tempVal = (short)dataObject;
            }
            else if (dataObject == null)
            {
                hasValue = false;
                tempVal = 0;
            }
            else
            {
                var tempObj = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(tempObj))
                {
                    if (!short.TryParse(tempObj, out tempVal)) ThrowDataParseError(tempObj, "The value '{0}' could not be converted to type integer(2-bytes)");
                }
                else
                {
                    hasValue = false;
                    tempVal = 0;
                }
            }
            // Only the indicator byte is set when there is no value.
            if (hasValue)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)tempVal;
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 8);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        /// <summary>
        /// Same scheme as WriteInt16 with four bytes. Only a boxed int skips parsing, so a long
        /// arrives here as text and must fit the Int32 range to parse. Example: -1 becomes FF FF FF
        /// FF.
        /// </summary>
        private void WriteInt32(int nonNullIndicatorIndex, object dataObject)
        {
            int tempVal;
            var hasValue = true;

            if (dataObject is int)
            {
                tempVal = (int)dataObject;
            }
            else if (dataObject == null)
            {
                hasValue = false;
                tempVal = 0;
            }
            else
            {
                var tempObj = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(tempObj))
                {
                    if (!int.TryParse(tempObj, out tempVal)) ThrowDataParseError(tempObj, "The value '{0}' could not be converted to type integer(4-bytes)");
                }
                else
                {
                    hasValue = false;
                    tempVal = 0;
                }
            }
            if (hasValue)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)tempVal;
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 8);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 16);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 24);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        /// <summary>
        /// Eight-byte form of the same scheme, used for QVX_INTEGER fields and for QVX_UNKNOWN
        /// fields of length 8. A boxed int is not a long, so it is converted through ToString: 42
        /// becomes "42" and then 2A followed by seven zero bytes.
        /// </summary>
        private void WriteInt64(int nonNullIndicatorIndex, object dataObject)
        {
            long tempVal;
            var hasValue = true;

            if (dataObject is long)
            {
                tempVal = (long)dataObject;
            }
            else if (dataObject == null)
            {
                hasValue = false;
                tempVal = 0;
            }
            else
            {
                var tempObj = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(tempObj))
                {
                    if (!long.TryParse(tempObj, out tempVal)) ThrowDataParseError(tempObj, "The value '{0}' could not be converted to type integer(8-bytes)");
                }
                else
                {
                    hasValue = false;
                    tempVal = 0;
                }
            }
            if (hasValue)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)tempVal;
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 8);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 16);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 24);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 32);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 40);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 48);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 56);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }


        /// <summary>
        /// Unsigned counterpart of WriteInt16: only a boxed ushort skips parsing, and negative text
        /// such as "-1" fails ushort.TryParse and raises a parse error.
        /// </summary>
        private void WriteUInt16(int nonNullIndicatorIndex, object dataObject)
        {
            ushort tempVal;
            var hasValue = true;

            if (dataObject is ushort)
            {
                tempVal = (ushort)dataObject;
            }
            else if (dataObject == null)
            {
                hasValue = false;
                tempVal = 0;
            }
            else
            {
                var tempObj = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(tempObj))
                {
                    if (!ushort.TryParse(tempObj, out tempVal)) ThrowDataParseError(tempObj, "The value '{0}' could not be converted to type integer(2-bytes)");
                }
                else
                {
                    hasValue = false;
                    tempVal = 0;
                }
            }
            if (hasValue)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)tempVal;
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 8);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        /// <summary>
        /// Unsigned four-byte variant; values above int.MaxValue fit here, e.g. 4000000000 is
        /// written as 00 28 6B EE.
        /// </summary>
        private void WriteUInt32(int nonNullIndicatorIndex, object dataObject)
        {
            uint tempVal;
            var hasValue = true;

            if (dataObject is uint)
            {
                tempVal = (uint)dataObject;
            }
            else if (dataObject == null)
            {
                hasValue = false;
                tempVal = 0;
            }
            else
            {
                var tempObj = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(tempObj))
                {
                    if (!uint.TryParse(tempObj, out tempVal)) ThrowDataParseError(tempObj, "The value '{0}' could not be converted to type integer(4-bytes)");
                }
                else
                {
                    hasValue = false;
                    tempVal = 0;
                }
            }
            if (hasValue)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)tempVal;
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 8);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 16);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 24);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        /// <summary>
        /// Unsigned eight-byte variant with the same null and parse rules as WriteInt64.
        /// </summary>
        private void WriteUInt64(int nonNullIndicatorIndex, object dataObject)
        {
            ulong tempVal;
            var hasValue = true;

            if (dataObject is ulong)
            {
                tempVal = (ulong)dataObject;
            }
            else if (dataObject == null)
            {
                hasValue = false;
                tempVal = 0;
            }
            else
            {
                var tempObj = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(tempObj))
                {
                    if (!ulong.TryParse(tempObj, out tempVal)) ThrowDataParseError(tempObj, "The value '{0}' could not be converted to type integer(8-bytes)");
                }
                else
                {
                    hasValue = false;
                    tempVal = 0;
                }
            }
            if (hasValue)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)tempVal;
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 8);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 16);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 24);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 32);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 40);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 48);
                fieldBuffer[fieldBufferIndex++] = (byte)(tempVal >> 56);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        /// <summary>
        /// The column list and the pending-header flag are handled entirely by the base class; only
        /// the stream is kept here.
        /// </summary>
        public QvxDataPipeWriter(Stream pipeStream, List<QvxField> selectColumnNamesList, bool fieldHeadersPending = false)
            : base(selectColumnNamesList, fieldHeadersPending)
        {
            this.pipeStream = pipeStream;
        }

        /// <summary>
        /// Writes all data contained in the sourceDataRows object as QvxData rows to the 
        /// output pipe until either all data has been transferred or the cancellationToken
        /// property has signaled that the data transfer should cease
        /// </summary>
        /// <param name="sourceDataRows"></param>
        /// <param name="cancellationToken"></param>
        public override void Write(BlockingCollection<object[]> sourceDataRows, System.Threading.CancellationToken cancellationToken)
        {
            BinaryWriter qvxWriter;

            // Each Write starts a fresh byte count for its closing log line.
            dataSizeBytes = 0;
            // Bytes a failed write left in the buffer belong to no row of this write.
            fieldBufferIndex = 0;

            try
            {
                // The BinaryWriter is not disposed, so the stream stays open after Write returns.
                qvxWriter = new BinaryWriter(pipeStream, StdEncoding);


                int flushCounter = 0;
                // Null until the first row is seen. From then on every item is handled the same
                // way, either as an array whose first element is a RowBatch or as a plain row of
                // field values.
                bool? isBatch = default;
                // Nothing is consumed until the base class's event, when one is set up, has been
                // signalled.
                if (canProcessDataEvent != null) canProcessDataEvent.Wait();

                // Blocks for new rows and ends once the collection is marked complete and drained.
                // A cancelled token makes the enumeration throw OperationCanceledException, which
                // is caught below, so the staged bytes are then not sent.
                foreach (var dataRow in sourceDataRows.GetConsumingEnumerable(cancellationToken))
                {
                    // An empty first row counts as not batched.
                    if (!isBatch.HasValue) isBatch = (dataRow.Length > 0 && dataRow[0] is RowBatch);
                    if (isBatch == true)
                    {
                        var rowBatch = dataRow[0] as RowBatch;

                        // The rows of a batch are encoded in order; the flush counter below still
                        // advances once per batch, not once per row.
                        rowBatch.Rows.ForEach(r => DirectQvxDataRowWrite(qvxWriter, r));
                    }
                    else
                    {
                        DirectQvxDataRowWrite(qvxWriter, dataRow);
                    }
                    // Every 33rd item flushes the stream so that bytes already passed to it move
                    // on during long transfers. Bytes still staged in fieldBuffer are not
                    // affected.
                    if (++flushCounter == 33)
                    {
                        pipeStream.Flush();
                        flushCounter = 0;
                    }
                }
                // Sends whatever the last rows left in the buffer; without this the tail of the
                // data would never leave the writer.
                WriteFieldBufferToStream(qvxWriter);
                // If cancellation was requested only after the loop ended, the staged bytes are
                // still sent, but the file separator and final flush are left out.
                if (!cancellationToken.IsCancellationRequested)
                {
                    qvxWriter.Write(FileSeparator);
                    pipeStream.Flush();
                }
            }
            catch (Exception ex)
            {
                // No exception leaves Write. The base error is wrapped and stored for the caller,
                // and nothing further is written, not even the separator.
                WriteException = new DataWritingException("Error writing to pipe", ex.GetBaseException());
            }

            // Logged on success and failure alike; after a failure the figure covers only the
            // bytes sent before it.
            QvxLogger.Info(string.Format("QvxDataPipeWriter.Write:  {0} bytes of data sent.", dataSizeBytes));
        }

        /// <summary>
        /// Writes a single row of data to the output stream
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="dataArray"></param>
        private void DirectQvxDataRowWrite(BinaryWriter writer, object[] dataArray)
        {
            int fieldIndex;

            // A null object becomes this single byte with no data after it, whatever the field
            // type.
            const byte NullIndicator = 1;
            try
            {
                // Only one byte follows, so the buffer needs to be sent only when it is completely
                // full.
                if (fieldBufferIndex >= fieldBuffer.Length) WriteFieldBufferToStream(writer);
                fieldBuffer[fieldBufferIndex++] = RecordSeparator;
                fieldIndex = 0;
                foreach (var dataObject in dataArray)
                {
                    if (dataObject == null)
                    {
                        if (fieldBufferIndex >= fieldBuffer.Length) WriteFieldBufferToStream(writer);
                        fieldBuffer[fieldBufferIndex++] = NullIndicator;
                        fieldIndex++;
                        continue;
                    }
                    // typeLookup, lengthLookup and isBitLookup come from the base class and are
                    // indexed by column position, so a row's values must be in column order.
                    var fieldType = typeLookup[fieldIndex];


                    string textValue = null;
                    // Eight bytes covers the widest fixed-size value, a long or a double; text and
                    // date-dual fields replace it with their UTF-8 byte count.
                    int fieldLength = 8; //default buffer guard size
                    if (fieldType == QvxFieldType.QVX_TEXT)
                    {
                        textValue = dataObject.ToString();
                        fieldLength = StdEncoding.GetByteCount(textValue);

                    }
                    else if (fieldType == QvxFieldType.QVX_DATE_DUAL)
                    {
                        // Text half of a date dual: dates as year-month-day with no time, time
                        // spans as hours:minutes:seconds, anything else through ToString. Example:
                        // TimeSpan 1.06:05:09 gives "06:05:09", with the day part dropped.
                        if (dataObject is DateTime)
                        {
                            textValue = ((DateTime)dataObject).ToString("yyyy-MM-dd");
                        }
                        else if (dataObject is TimeSpan)
                        {
                            textValue = string.Format("{0:00}:{1:00}:{2:00}", ((TimeSpan)dataObject).Hours, ((TimeSpan)dataObject).Minutes, ((TimeSpan)dataObject).Seconds);
                        }
                        else
                        {

                            textValue = dataObject.ToString();
                        }
                        fieldLength = StdEncoding.GetByteCount(textValue);
                    }

                    //ensure buffer has enough space before translating data
                    if ((fieldBufferIndex + fieldLength + 11) >= fieldBuffer.Length)
                    {
                        // The 11 spare bytes exceed the overhead any field adds: an indicator plus
                        // a four-byte length prefix for text, or a tag, a double and a trailing
                        // zero for date duals. Example with the 655360-byte buffer: index 655350
                        // plus 8 for a long plus 11 gives 655369, so the buffer is sent first.
                        WriteFieldBufferToStream(writer);
                        // A field larger than even an empty buffer grows it to fieldLength + 12
                        // bytes, so a 700000-byte text gives a 700012-byte buffer; the buffer
                        // keeps that size for later rows.
                        if ((fieldLength + 11) >= fieldBuffer.Length) FieldBufferResize(fieldLength + 11 + 1);
                    }
                    // For most types this slot becomes the indicator byte, written as 0 and
                    // overwritten with 1 by the encoders when the value turns out to be empty.
                    var nonNullIndicatorIndex = fieldBufferIndex;
                    // Date duals reserve no indicator; their tag byte is written in this position
                    // instead.
                    if (fieldType != QvxFieldType.QVX_DATE_DUAL)
                    {
                        fieldBufferIndex++;
                        fieldBuffer[nonNullIndicatorIndex] = 0;
                    }

                    switch (fieldType)
                    {

                        // The integer width comes from the column's byte length. Any length other
                        // than 1, 2, 4 or 8 throws ArgumentException, which the general catch logs
                        // and rethrows.
                        case QvxFieldType.QVX_UNKNOWN:
                            var byteLength = lengthLookup[fieldIndex];
                            switch (byteLength)
                            {
                                case 1:
                                    WriteByte(fieldIndex, nonNullIndicatorIndex, dataObject);
                                    break;
                                case 2:
                                    WriteInt16(nonNullIndicatorIndex, dataObject);
                                    break;
                                case 4:
                                    WriteInt32(nonNullIndicatorIndex, dataObject);
                                    break;
                                case 8:
                                    WriteInt64(nonNullIndicatorIndex, dataObject);
                                    break;
                                default:
                                    throw new ArgumentException(string.Format("The byte length value {0} is invalid. Valid values are 1, 2, 4, or 8", byteLength));

                            }
                            break;

                        case QvxFieldType.QVX_INTEGER:
                            WriteInt64(nonNullIndicatorIndex, dataObject);
                            break;

                        // Signed integers are written as two bytes and unsigned integers as one
                        // byte, so a value such as 70000 or 300 fails to parse here.
                        case QvxFieldType.QVX_SIGNED_INTEGER:
                            WriteInt16(nonNullIndicatorIndex, dataObject);
                            break;

                        case QvxFieldType.QVX_UNSIGNED_INTEGER:
                            WriteByte(fieldIndex, nonNullIndicatorIndex, dataObject);
                            break;

                        // Accepts doubles, floats, decimals, dates, time spans or numeric text;
                        // see WriteReal.
                        case QvxFieldType.QVX_IEEE_REAL:
                            WriteReal(nonNullIndicatorIndex, dataObject);
                            break;

                        // Tag 6 is followed by a double and then the text. Tag 4, used when the
                        // value is neither a DateTime nor a TimeSpan, is followed by the text
                        // alone.
                        case QvxFieldType.QVX_DATE_DUAL:
                            double realValue = 0;
                            byte dualTag = 6;

                            if (dataObject is DateTime)
                            {
                                // Days since 30 Dec 1899 as a fraction, 8.64e7 being the
                                // milliseconds in a day; e.g. 1900-01-01 12:00 gives 2.5.
                                realValue = ((DateTime)dataObject - new DateTime(1899, 12, 30)).TotalMilliseconds / 8.64e7;
                            }
                            else if (dataObject is TimeSpan)
                            {
                                // Fraction of a day taken from the hours, minutes and seconds
                                // only; e.g. 06:00:00 gives 0.25, and the span's day count is
                                // ignored.
                                realValue = ((TimeSpan)dataObject).Hours / 24.0 + ((TimeSpan)dataObject).Minutes / 1440.0 + ((TimeSpan)dataObject).Seconds / 86400.0;
                            }
                            else
                            {
                                // The NaN is never written, because with tag 4 the WriteReal call
                                // below is skipped.
                                realValue = Double.NaN;
                                dualTag = 4;
                            }
                            // dualTag is a boxed byte here, so WriteByte stores it directly in the
                            // slot left free above.
                            WriteByte(fieldIndex, nonNullIndicatorIndex, dualTag);

                            // realValue is a boxed double, so WriteReal takes its first branch and
                            // appends eight bytes.
                            if (dualTag == 6) WriteReal(nonNullIndicatorIndex, realValue);

                            // Dictionary extent: the string gets no length prefix but does get a
                            // trailing zero byte.
                            WriteText(dataObject, textValue, fieldLength, QvxFieldExtent.QVX_DICTIONARY);
                            break;

                        default:

                            // Text and all remaining field types go through WriteText with its
                            // default extent: a four-byte length prefix, then the string bytes.
                            WriteText(dataObject, textValue, fieldLength);
                            break;
                    }
                    fieldIndex++;
                }
            }
            catch (InvalidDataException ex)
            {
                // A parse failure logs the message and every value of the row, then rethrows; the
                // failed row's bytes stay in the buffer and are not sent by Write.
                HandleDataParseError(dataArray, ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an OverflowException from a bit value outside byte
                // range, is logged by its base message and rethrown.
                QvxLogger.Error(ex.GetBaseException().Message);
                throw;
            }
        }


        /// <summary>
        /// With the default extent, writes fieldLength as a four-byte little-endian prefix and then
        /// the UTF-8 bytes; e.g. "héllo" has length 6 and becomes 06 00 00 00 followed by six
        /// bytes. With a dictionary extent there is no prefix, and a zero byte follows the text.
        /// The caller must already have made room, since GetBytes writes straight into fieldBuffer.
        /// </summary>
        private void WriteText(object dataObject, string textValue, int fieldLength, QvxFieldExtent fieldExtent = QvxFieldExtent.QVX_NULL_TERMINATE)
        {

            // Null when the caller prepared no text form, as for non-text types that reach the
            // default case.
            if (textValue == null) textValue = dataObject.ToString();
            if (fieldExtent == QvxFieldExtent.QVX_NULL_TERMINATE)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)fieldLength;
                fieldBuffer[fieldBufferIndex++] = (byte)(fieldLength >> 8);
                fieldBuffer[fieldBufferIndex++] = (byte)(fieldLength >> 16);
                fieldBuffer[fieldBufferIndex++] = (byte)(fieldLength >> 24);

            }
            var textCharCount = StdEncoding.GetBytes(textValue, 0, textValue.Length, fieldBuffer, fieldBufferIndex);
            fieldBufferIndex += textCharCount;


            if (fieldExtent == QvxFieldExtent.QVX_DICTIONARY || fieldExtent == QvxFieldExtent.QVX_NULL_FLAG_SUPPRESS_DATA_AND_DICTIONARY)
            {
                fieldBuffer[fieldBufferIndex++] = 0;
            }

        }

        /// <summary>
        /// Appends a double as the eight bytes from BitConverter.GetBytes, in the platform's byte
        /// order. Numbers are widened, a DateTime becomes its date serial and a TimeSpan its total
        /// days. Other values are parsed from text with the invariant culture after spaces are
        /// removed, so "1 234.5" becomes 1234.5. Whitespace sets the indicator to 1, and
        /// unparseable text raises InvalidDataException.
        /// </summary>
        private void WriteReal(int nonNullIndicatorIndex, object dataObject)
        {
            double tempVal;
            var hasValue = true;

            if (dataObject is double)
            {
                tempVal = (double)dataObject;
            }
            else if (dataObject is float)
            {
                tempVal = Convert.ToDouble((float)dataObject);
            }
            else if (dataObject is Decimal)
            {
                tempVal = Convert.ToDouble((Decimal)dataObject);
            }
            else if (dataObject is DateTime)
            {
                // For years below 100 only the date part counts, giving minus the days from the
                // date up to 30 Dec 1899. Later years use ToOADate, which keeps the time of day;
                // e.g. 2000-01-01 12:00 gives 36526.5.
                DateTime date = ((DateTime)dataObject).Date;
                if (date.Year < 100)
                {
                    TimeSpan ts = new DateTime(1899, 12, 30) - date;
                    tempVal = ts.Days * -1;
                }
                else
                {
                    tempVal = ((DateTime)dataObject).ToOADate();
                }
            }
            else if (dataObject is TimeSpan)
            {
                // e.g. 1.12:00:00 gives 1.5.
                tempVal = ((TimeSpan)dataObject).TotalDays;
            }
            else
            {
                var tempObj = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(tempObj))
                {
                    if (!double.TryParse(tempObj.Replace(" ", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out tempVal))
                    {
                        hasValue = false;
                        ThrowDataParseError(tempObj, "The value '{0}' could not be converted to type double");
                    }
                }
                else
                {
                    fieldBuffer[nonNullIndicatorIndex] = 1;
                    hasValue = false;
                    tempVal = 0;
                }
            }
            if (!hasValue) return;

            foreach (var b in BitConverter.GetBytes(tempVal))
            {
                fieldBuffer[fieldBufferIndex++] = b;
            }
        }

        /// <summary>
        /// Appends one byte. For bit columns a bool becomes 1 or 0, and text is tried first as a
        /// case-insensitive bool ("TRUE" gives 1), then as an int passed to Convert.ToByte, which
        /// throws OverflowException outside 0 to 255. Other columns accept a boxed byte or text
        /// parsed by byte.TryParse. Null or whitespace sets the indicator to 1 instead.
        /// </summary>
        private void WriteByte(int fieldIndex, int nonNullIndicatorIndex, object dataObject)
        {
            byte tempVal;
            var hasValue = true;

            if (dataObject is byte)
            {
                tempVal = (byte)dataObject;
            }
            else if (dataObject == null)
            {
                hasValue = false;
                tempVal = 0;
            }
            else if (dataObject is Boolean && isBitLookup[fieldIndex])
            {
                tempVal = (byte)((Boolean)dataObject ? 1 : 0);
            }
            else
            {
                var tempObj = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(tempObj))
                {
                    if (isBitLookup[fieldIndex])
                    {
                        bool tempBool;
                        if (Boolean.TryParse(tempObj, out tempBool))
                        {
                            tempVal = Convert.ToByte(tempBool);
                        }
                        else
                        {
                            int tempInt;

                            if (int.TryParse(tempObj, out tempInt))
                            {
                                tempVal = Convert.ToByte(tempInt);
                            }
                            else
                            {
                                tempVal = 0;
                                ThrowDataParseError(tempObj, "The value '{0}' could not be converted to type integer(8-bit)");
                            }

                        }
                    }
                    else
                    {

                        if (!byte.TryParse(tempObj, out tempVal)) ThrowDataParseError(tempObj, "The value '{0}' could not be converted to type integer(8-bit)");
                    }
                }
                else
                {
                    hasValue = false;
                    tempVal = 0;
                }
            }

            if (hasValue)
            {
                fieldBuffer[fieldBufferIndex++] = tempVal;
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        /// <summary>
        /// Always ends in InvalidDataException, the type DirectQvxDataRowWrite catches in order to
        /// log the whole row; the raw value fills the format's {0}.
        /// </summary>
        private void ThrowDataParseError(string inputValue, string errorFormat)
        {
            string message = string.Format(errorFormat, inputValue);
            DebugHelper.Fail(message);
            throw new InvalidDataException(message);
        }

        /// <summary>
        /// Writes one error line for the message, one heading line and one line per field value,
        /// showing "null" for missing values.
        /// </summary>
        private void HandleDataParseError(IEnumerable<object> dataArray, string message)
        {
            QvxLogger.Error(message);
            QvxLogger.Error("Record Values:");
            dataArray.ToList().ForEach(entry =>
            {
                QvxLogger.Error(entry != null ? entry.ToString() : "null");
            });

        }



        /// <summary>
        /// Sends the staged bytes in one call, adds them to the byte count and empties the buffer
        /// without changing its size.
        /// </summary>
        private void WriteFieldBufferToStream(BinaryWriter writer)
        {
            writer.Write(fieldBuffer, 0, fieldBufferIndex);
            dataSizeBytes += fieldBufferIndex;
            fieldBufferIndex = 0;
        }

        /// <summary>
        /// Called only right after a flush, when the index is 0, so a fresh array is enough;
        /// Array.Resize would keep any staged bytes. The buffer never shrinks back.
        /// </summary>
        private void FieldBufferResize(int newSize)
        {
            if (fieldBufferIndex == 0)
                fieldBuffer = new byte[newSize];
            else
                Array.Resize(ref fieldBuffer, newSize);
        }

    }
}
