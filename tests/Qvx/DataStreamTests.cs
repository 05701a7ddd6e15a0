/*
 * Tests QvxConnection.Execute, which runs the query and writes to the named data pipe a
 * zero-terminated XML table header followed by the rows. TableConnection returns a five-field
 * table named after the query and lets each test choose the row bytes or a failure; the pipe
 * server stands for the engine and reads until the writer closes. The theory checks that a failure
 * while reading the query or while writing rows reaches the error callback and the Exception
 * property, and that the data pipe is closed in both cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Xml;
using IxroRa.Qvx.QvxLibrary;
using Xunit;

namespace Tests.Qvx
{
    public class DataStreamTests
    {
        private sealed class TableConnection : QvxConnection
        {
            /// <summary>
            /// Writes raw bytes in place of encoded rows, so the test can compare them byte for
            /// byte after the header.
            /// </summary>
            public Action<Stream> Rows;
            /// <summary>
            /// When set, ExtractQuery throws before any table exists.
            /// </summary>
            public Exception QueryFailure;

            public override void Init() { }

            public override QvxDataTable ExtractQuery(string query, List<QvxTable> tables, EngineCallContext engineCallContext)
            {
                if (QueryFailure != null)
                    throw QueryFailure;
                return new QvxDataTable(new QvxTable
                {
                    TableName = query,
                    Fields = new[]
                    {
                        new QvxField("ID", QvxFieldType.QVX_INTEGER, QvxNullRepresentation.QVUNULLFLAG, FieldAttrType.INTEGER),
                        new QvxField("CODE", QvxFieldType.QVX_SIGNED_INTEGER, QvxNullRepresentation.QVUNULLFLAG),
                        new QvxField("FLAG", QvxFieldType.QVX_UNSIGNED_INTEGER, QvxNullRepresentation.QVUNULLFLAG),
                        new QvxField("DAY", QvxFieldType.QVX_DATE_DUAL, QvxNullRepresentation.QVUNULLFLAG, FieldAttrType.DATE),
                        new QvxField("NAME", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVUNULLFLAG),
                    }
                });
            }

            protected override void WriteTableItemsToStreamImpl(QvxDataTable table, Stream stream, EngineCallContext engineCallContext)
            {
                Rows(stream);
            }
        }

        private static byte[] ReadAll(NamedPipeServerStream pipe)
        {
            var data = new MemoryStream();
            // CopyTo reads until the writer closes its end, so ReadAll returns only once Execute
            // has closed the pipe.
            pipe.CopyTo(data);
            return data.ToArray();
        }

        [Fact]
        public void ExecuteSendsTheHeaderThenTheRowsOverTheDataPipe()
        {
            var name = "qvxdata_" + Guid.NewGuid().ToString("N");
            using (var engine = new NamedPipeServerStream(name, PipeDirection.In))
            using (var connection = new TableConnection { Rows = s => s.Write(new byte[] { 0x1E, 0x01, 0x1C }, 0, 3) })
            {
                // The connection string is split into MParameters at semicolons and at the first
                // '=' of each pair: "a=b=c" gives key a the value "b=c".
                connection.Connect("table=MARA;a=b=c", null, null);
                Assert.Equal("b=c", connection.MParameters["a"]);
                // Starting non-null means the assertion on null shows that the success callback
                // ran and cleared it.
                Exception error = new Exception("not cleared");
                // The wait starts before Execute so the pipe server is accepting when Execute
                // opens the pipe as a client.
                var accepted = engine.BeginWaitForConnection(null, null);
                long size = connection.Execute("MARA", name, null, e => error = e, () => error = null, EngineCallContext.UnavailableEngineCallContext);
                engine.EndWaitForConnection(accepted);
                var data = ReadAll(engine);

                Assert.Equal(-1, size);
                Assert.Null(error);
                // The header ends at the first zero byte; the row bytes written here contain no
                // zero, so that search finds the terminator.
                int end = Array.IndexOf(data, (byte)0);
                var header = new XmlDocument();
                header.LoadXml(Encoding.UTF8.GetString(data, 0, end));
                Assert.Equal("MARA", header.DocumentElement["TableName"].InnerText);
                var fields = header.DocumentElement["Fields"].ChildNodes;
                var expected = new[]
                {
                    ("ID", "QVX_INTEGER", "QVX_FIX", "8"), ("CODE", "QVX_SIGNED_INTEGER", "QVX_FIX", "2"),
                    ("FLAG", "QVX_UNSIGNED_INTEGER", "QVX_FIX", "1"), ("DAY", "QVX_DATE_DUAL", "QVX_QV_SPECIAL", "4"),
                    ("NAME", "QVX_TEXT", "QVX_COUNTED", "4"),
                };
                Assert.Equal(expected.Length, fields.Count);
                for (int i = 0; i < expected.Length; i++)
                {
                    var field = (XmlElement)fields[i];
                    Assert.Equal(expected[i], (field["FieldName"].InnerText, field["Type"].InnerText, field["Extent"].InnerText, field["ByteWidth"].InnerText));
                }
                // Everything after the terminator is exactly what Rows wrote.
                Assert.Equal(new byte[] { 0x1E, 0x01, 0x1C }, new ArraySegment<byte>(data, end + 1, data.Length - end - 1));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AFailureReachesTheErrorCallbackAndClosesTheDataPipe(bool failWhileReadingTheQuery)
        {
            var name = "qvxdata_" + Guid.NewGuid().ToString("N");
            var failure = new InvalidOperationException("source gone");
            using (var engine = new NamedPipeServerStream(name, PipeDirection.In))
            using (var connection = new TableConnection { Rows = s => throw failure, QueryFailure = failWhileReadingTheQuery ? failure : null })
            {
                connection.Connect("", null, null);
                var failed = new ManualResetEventSlim();
                Exception error = null;
                var accepted = engine.BeginWaitForConnection(null, null);
                // No success callback is passed, so only the error callback can report the
                // outcome.
                long size = connection.Execute("T", name, null, e => { error = e; failed.Set(); }, null, EngineCallContext.UnavailableEngineCallContext);
                engine.EndWaitForConnection(accepted);
                var data = ReadAll(engine);

                Assert.Equal(-1, size);
                // The callback is awaited with a timeout instead of being assumed to have run once
                // Execute returned.
                Assert.True(failed.Wait(5000));
                Assert.Same(failure, error);
                Assert.Same(failure, connection.Exception);
                // A failing query leaves no header written, so the engine reads nothing; a failure
                // while writing rows comes after the header, so some data arrives.
                Assert.Equal(failWhileReadingTheQuery, data.Length == 0);
            }
        }
    }
}
