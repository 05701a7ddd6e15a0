using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using IxroRa.Qvx.QvxLibrary;
using Stubs.Engine;
using Xunit;

namespace Tests.Engine
{
    public class DataStreamTests
    {
        /// <summary>Writes two rows as the SDK's data writer lays them out, then fails.</summary>
        private sealed class TwoRowsThenFail : QvxConnection
        {
            public override void Init() { }

            public override QvxDataTable ExtractQuery(string query, List<QvxTable> tables, EngineCallContext engineCallContext)
            {
                return new QvxDataTable(new QvxTable
                {
                    TableName = query,
                    Fields = new[]
                    {
                        new QvxField("I", QvxFieldType.QVX_INTEGER, QvxNullRepresentation.QVUNULLFLAG),
                        new QvxField("S", QvxFieldType.QVX_SIGNED_INTEGER, QvxNullRepresentation.QVUNULLFLAG),
                        new QvxField("B", QvxFieldType.QVX_UNSIGNED_INTEGER, QvxNullRepresentation.QVUNULLFLAG),
                        new QvxField("U", QvxFieldType.QVX_UNKNOWN, QvxNullRepresentation.QVUNULLFLAG) { ByteWidth = 4 },
                        new QvxField("T", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVUNULLFLAG),
                    }
                });
            }

            protected override void WriteTableItemsToStreamImpl(QvxDataTable table, Stream stream, EngineCallContext engineCallContext)
            {
                for (byte row = 0; row < 2; row++)
                {
                    stream.WriteByte(0x1E);
                    stream.Write(new byte[] { 0, row, 0, 0, 0, 0, 0, 0, 0, 0, row, 0, 0, row, 0, row, 0, 0, 0, 1 }, 0, 20);
                }
                throw new IOException("source gone");
            }
        }

        [Fact]
        public async Task ExecuteSendsTheHeaderAndTheRowsWrittenBeforeAWorkerFailure()
        {
            var name = "qvxdata_" + Guid.NewGuid().ToString("N");
            using (var engine = new NamedPipeServerStream(name, PipeDirection.In))
            using (var connection = new TwoRowsThenFail())
            {
                var reading = Task.Run(() => { engine.WaitForConnection(); return QvxStreamReader.Read(engine); });
                var failure = new TaskCompletionSource<Exception>();
                long size = connection.Execute("EXTRACTOR X", name, null, ex => failure.TrySetResult(ex), null, EngineCallContext.UnavailableEngineCallContext);

                // The reader ends when the worker's failure has closed the pipe.
                var table = await reading;
                Assert.Equal(-1, size);
                Assert.Equal("EXTRACTOR X", table.TableName);
                Assert.Equal(new[] { "QVX_FIX 8", "QVX_FIX 2", "QVX_FIX 1", "QVX_FIX 4", "QVX_COUNTED 4" }, table.Fields.Select(f => f.Extent + " " + f.ByteWidth));
                Assert.Equal(new object[] { 1L, (short)1, (byte)1, 1, null }, table.Rows[1]);
                Assert.Equal(2, table.Rows.Count);
                Assert.False(table.Complete);
                var error = await failure.Task;
                Assert.Equal("source gone", error.Message);
                Assert.Same(error, connection.Exception);
            }
        }
    }
}
