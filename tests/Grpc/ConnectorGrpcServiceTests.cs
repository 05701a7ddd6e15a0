/*
 * Tests ConnectorGrpcService over a real loopback gRPC channel. LoopbackConnector hosts the
 * service with a table connection that builds its rows from the Rows connection parameter, plus an
 * optional generic-command handler, and the tests call GetMetaInfo, ExecuteGenericCommand and
 * GetData through the generated client. GetData is checked for the header it sends in response
 * metadata, the encoding of each column, the FirstRowsOnly limit, a failing connection, and the
 * reload capacity it shares with the RequestManagementService the host exposes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Garvovex.Proto;
using Grpc.Core;
using IxroRa.Qvx.QvxLibrary;
using Xunit;

namespace Tests.Grpc
{
    /// <summary>
    /// A Grpc.Core server on 127.0.0.1 hosting ConnectorGrpcService, and a client channel to it.
    /// </summary>
    public sealed class LoopbackConnector : IDisposable
    {
        /// <summary>Every statement reads the table T (N integer, Name text, D date dual) of the rows 1..Rows.</summary>
        private sealed class TableConnection : QvxConnection
        {
            internal int Rows;

            /// <summary>
            /// The failing-connection test passes NoRows=1 instead, so Init then has no Rows value
            /// to parse.
            /// </summary>
            public override void Init() => Rows = int.Parse(MParameters["Rows"]);

            public override QvxDataTable ExtractQuery(string query, List<QvxTable> tables, EngineCallContext engineCallContext) =>
                new QvxDataTable(new QvxTable
                {
                    TableName = "T",
                    Fields = new[]
                    {
                        new QvxField("N", QvxFieldType.QVX_SIGNED_INTEGER, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.INTEGER),
                        new QvxField("Name", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA),
                        new QvxField("D", QvxFieldType.QVX_DATE_DUAL, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.DATE)
                    }
                });
        }

        private readonly Server server;
        public readonly Channel Channel;
        public readonly Connector.ConnectorClient Client;
        public readonly RequestManagementService RequestManagement;

        public LoopbackConnector(GrpcConfigInfo config, Func<QvxRequest, QvxReply> genericCommandHandler = null)
        {
            RequestManagement = new RequestManagementService(config);
            // The connection-string resolver answers "ds" for every request; the task factory
            // builds one GetDataTask per call around a ConnectorQvxExecute with three delegates:
            // create the connection, run the statement, and write the rows.
            var service = new ConnectorGrpcService(genericCommandHandler, config, connectionString => "ds",
                (dataSourceId, request, context, grpcConfig, token) => new GetDataTask(dataSourceId, new ConnectorQvxExecute(
                    () => new TableConnection(),
                    (connection, statement) => connection.ExtractQuery(statement, connection.MTables, connection.CallContext),
                    (connection, rows, options, ready, complete, cancel) =>
                    {
                        // Writes rows 1 to Rows and stops at RowLimit when that is zero or more;
                        // the GetData test with Rows=5 and FirstRowsOnly 3 expects rows 1, 2 and
                        // 3. Row 2 has a null name, and the day is n, so a Rows value above 31
                        // makes the DateTime constructor throw.
                        for (int n = 1; n <= ((TableConnection)connection).Rows && (options.RowLimit < 0 || n <= options.RowLimit); n++)
                            rows.Add(new object[] { n, n == 2 ? null : "name" + n, new DateTime(2020, 1, n) }, cancel);
                    },
                    token)),
                RequestManagement);
            // Port 0 lets the server bind any free port; BoundPort, read after Start, gives the
            // real one for the channel.
            server = new Server { Services = { Connector.BindService(service) }, Ports = { new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure) } };
            server.Start();
            Channel = new Channel("127.0.0.1", server.Ports.First().BoundPort, ChannelCredentials.Insecure);
            Client = new Connector.ConnectorClient(Channel);
        }

        public void Dispose()
        {
            // The client channel is shut down before the server, and both waits block until the
            // shutdown completes.
            Channel.ShutdownAsync().Wait();
            server.ShutdownAsync().Wait();
        }
    }

    public class ConnectorGrpcServiceTests
    {
        /// <summary>
        /// A QVX_GENERIC_COMMAND request with one string parameter, as ExecuteGenericCommand
        /// receives it.
        /// </summary>
        private const string HaveStarField = "<QvxRequest><Command>QVX_GENERIC_COMMAND</Command><Parameters><String>HaveStarField</String></Parameters></QvxRequest>";

        /// <summary>
        /// A null firstRows leaves FirstRowsOnly unset; every request carries the reload id r1.
        /// </summary>
        private static DataRequest Request(string connectionString, long? firstRows = null) => new DataRequest
        {
            Connection = new ConnectionInfo { ConnectionString = connectionString },
            SessionInfo = new SessionInfo { ReloadId = "r1" },
            Parameters = new DataParameters { Statement = "SELECT * FROM T", FirstRowsOnly = firstRows }
        };

        [Fact]
        public void GetMetaInfo_NamesTheConnectorOverALoopbackChannel()
        {
            using (var host = new LoopbackConnector(new GrpcConfigInfo()))
            {
                MetaInfo metaInfo = host.Client.GetMetaInfo(new MetaInfoRequest());
                Assert.Equal("Garvovex", metaInfo.Developer);
                // The expected name is computed in the test process, which also hosts the service,
                // so both read the same entry assembly.
                Assert.Equal(Assembly.GetEntryAssembly()?.GetName().Name ?? "unknown", metaInfo.Name);
            }
        }

        [Fact]
        public void ExecuteGenericCommand_AnswersTheHandlersReplyAsXmlOrJsonAndAnErrorForBadXml()
        {
            QvxRequest seen = null;
            // The handler records the parsed request and answers fixed JSON text, so the test can
            // check what came in and what went out.
            using (var host = new LoopbackConnector(new GrpcConfigInfo(), request => { seen = request; return new QvxReply(QvxResult.QVX_OK, "{\"a\":1}"); }))
            {
                string xml = host.Client.ExecuteGenericCommand(new RawGenericCommand { Command = HaveStarField }).Data;
                Assert.Equal(QvxCommand.QVX_GENERIC_COMMAND, seen.Command);
                Assert.Equal("HaveStarField", seen.Parameters[0]);
                Assert.Contains("<Result>QVX_OK</Result>", xml);
                Assert.Contains("<String>{\"a\":1}</String>", xml);

                // With AsJson set, the data is the handler's string alone, without the XML
                // envelope.
                Assert.Equal("{\"a\":1}", host.Client.ExecuteGenericCommand(new RawGenericCommand { Command = HaveStarField, AsJson = true }).Data);
                // A cut-off XML command does not fail the call; its data carries text containing
                // "success: false".
                Assert.Contains("success: false", host.Client.ExecuteGenericCommand(new RawGenericCommand { Command = "<QvxRequest>" }).Data);
            }
        }

        [Fact]
        public void GetData_SendsTheHeaderThenEncodedRowsUpToFirstRowsOnly()
        {
            using (var host = new LoopbackConnector(new GrpcConfigInfo()))
            using (var call = host.Client.GetData(Request("Rows=5;", 3)))
            {
                // The table header arrives as a serialized GetDataResponse in a binary response
                // header, before any row chunk.
                var header = GetDataResponse.Parser.ParseFrom(call.ResponseHeadersAsync.Result.GetValueBytes("x-garvovex-getdata-bin"));
                Assert.Equal("T", header.TableName);
                // The text field is reported as Ascii, and the dual date field as Date with
                // semantic type Dual.
                Assert.Equal(new[] { FieldType.Integer, FieldType.Ascii, FieldType.Date }, header.FieldInfo.Select(f => f.FieldAttributes.Type).ToArray());
                Assert.Equal(SemanticType.Dual, header.FieldInfo[2].SemanticType);

                var rows = new List<DataChunk.Types.Row>();
                // Rows may arrive over several chunks, so the stream is read until MoveNext
                // reports its end.
                while (call.ResponseStream.MoveNext(CancellationToken.None).Result)
                    rows.AddRange(call.ResponseStream.Current.Rows);
                Assert.Equal(new long[] { 1, 2, 3 }, rows.Select(r => r.Values[0].Integer));
                Assert.True(rows[1].Values[1].IsNull);
                Assert.Equal("name3", rows[2].Values[1].Text);
                // The dual date is sent twice: as its OLE Automation number and as text starting
                // with the ISO date.
                Assert.Equal(new DateTime(2020, 1, 1).ToOADate(), rows[0].Values[2].Number);
                Assert.StartsWith("2020-01-01", rows[0].Values[2].Text);
            }
        }

        [Fact]
        public void GetData_ReportsAFailingConnectionAsInternalAndRejectsAtCapacity()
        {
            using (var host = new LoopbackConnector(new GrpcConfigInfo { MaxActiveReloads = 1 }))
            {
                // Wait wraps the RpcException in an AggregateException, so GetBaseException is
                // taken to read the status code.
                var failed = Assert.Throws<AggregateException>(() => host.Client.GetData(Request("NoRows=1;")).ResponseStream.MoveNext(CancellationToken.None).Wait());
                Assert.Equal(StatusCode.Internal, ((RpcException)failed.GetBaseException()).StatusCode);
                // The failed call is unregistered again, so the single slot is free for the
                // capacity check below.
                Assert.Equal(0, host.RequestManagement.ActiveReloadCount);

                // Registering by hand fills the one slot that MaxActiveReloads = 1 allows, so the
                // next GetData is refused with ResourceExhausted.
                host.RequestManagement.RegisterRequest(LongLivedRequestType.GetData);
                var rejected = Assert.Throws<AggregateException>(() => host.Client.GetData(Request("Rows=1;")).ResponseStream.MoveNext(CancellationToken.None).Wait());
                Assert.Equal(StatusCode.ResourceExhausted, ((RpcException)rejected.GetBaseException()).StatusCode);
            }
        }
    }
}
