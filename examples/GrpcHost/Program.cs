/*
 * Runs a self-contained demo. It hosts the connector gRPC service and the health service on a
 * loopback port picked at startup, starts the REST health service, and then acts as its own
 * client. The client calls GetMetaInfo, the generic command in XML and JSON form, a GetData for
 * five rows, and the health checks over gRPC and HTTP, printing each answer before shutting
 * everything down. The data comes from NumbersConnection: ExtractQuery gives the fixed header and
 * ReadRows fills the collection the service streams from.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Garvovex.Proto;
using Grpc.Core;
using Grpc.Health.V1;
using Grpc.HealthCheck;
using IxroRa.Qvx.QvxLibrary;

namespace GrpcHost
{
    /// <summary>
    /// The connector of this example: every statement reads the table "Numbers" (N, Square) of the rows 1..Rows,
    /// Rows being a parameter of the connection string (default 3).
    /// </summary>
    internal sealed class NumbersConnection : QvxConnection
    {
        /// <summary>
        /// Set by Init from the connection parameters; ReadRows reads it through a cast of the
        /// connection it is given.
        /// </summary>
        private int rows;

        public override void Init()
        {
            // int.Parse throws on a non-numeric Rows value; the request in Main passes Rows=5.
            rows = MParameters.TryGetValue("Rows", out string value) ? int.Parse(value) : 3;
        }

        /// <summary>
        /// The query and tables are ignored; every statement gets the same two-field header.
        /// </summary>
        public override QvxDataTable ExtractQuery(string query, List<QvxTable> tables, EngineCallContext engineCallContext)
        {
            return new QvxDataTable(new QvxTable
            {
                TableName = "Numbers",
                Fields = new[]
                {
                    new QvxField("N", QvxFieldType.QVX_SIGNED_INTEGER, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.INTEGER),
                    new QvxField("Square", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII)
                }
            });
        }

        public static void ReadRows(QvxConnection connection, BlockingCollection<object[]> rows, GetDataOptions options,
            ManualResetEventSlim rowsReady, ManualResetEventSlim complete, CancellationToken token)
        {
            // The cast holds because the factory in Main only creates NumbersConnection instances.
            int count = ((NumbersConnection)connection).rows;
            // A negative RowLimit leaves the count uncapped. Example: Rows 5 with RowLimit 2 gives
            // rows 1 and 2, and RowLimit 0 gives none.
            if (options.RowLimit >= 0)
                count = (int)Math.Min(count, options.RowLimit);
            // Add with the token blocks while a bounded collection is full and throws
            // OperationCanceledException once the token is cancelled; the square is stored as text
            // to match the QVX_TEXT field.
            for (int n = 1; n <= count; n++)
                rows.Add(new object[] { n, (n * n).ToString() }, token);
        }
    }

    public static class Program
    {
        /// <summary>Answers the generic command HaveStarField; others are unsupported.</summary>
        private static QvxReply HandleGenericCommand(QvxRequest request)
        {
            // Only the first parameter is checked; FirstOrDefault gives null for an empty list,
            // which falls through to unsupported.
            return request.Command == QvxCommand.QVX_GENERIC_COMMAND && request.Parameters.FirstOrDefault() == "HaveStarField"
                ? new QvxReply(QvxResult.QVX_OK, "true")
                : new QvxReply(QvxResult.QVX_UNSUPPORTED, null, "Unsupported command");
        }

        private static int FreeLoopbackPort()
        {
            // Port 0 lets the operating system pick a free port, which is read and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static int Main()
        {
            // The REST port is chosen before the services are built, because the config carries it
            // to each of them.
            var config = new GrpcConfigInfo { MaxActiveReloads = 2, ReloadsAboveMaxAllowance = 1, RestPort = FreeLoopbackPort(), HealthCheckDeadline = 5 };
            var requestManagement = new RequestManagementService(config);
            // The third argument maps any connection string to "numbers"; each GetData builds a
            // task that creates a new NumbersConnection, extracts the header and reads rows with
            // ReadRows.
            var service = new ConnectorGrpcService(HandleGenericCommand, config, connectionString => "numbers",
                (dataSourceId, request, context, grpcConfig, token) => new GetDataTask(dataSourceId, new ConnectorQvxExecute(
                    () => new NumbersConnection(), (connection, statement) => connection.ExtractQuery(statement, connection.MTables, connection.CallContext),
                    NumbersConnection.ReadRows, token)),
                requestManagement);
            var health = new HealthServiceImpl();
            // In the gRPC health protocol, the empty service name stands for the server as a
            // whole.
            health.SetStatus("", HealthCheckResponse.Types.ServingStatus.Serving);

            var server = new Server
            {
                Services = { Connector.BindService(service), Health.BindService(health) },
                Ports = { new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure) }
            };
            server.Start();
            // BoundPort holds the real port only after Start, since the server was given port 0.
            int port = server.Ports.First().BoundPort;
            var channel = new Channel("127.0.0.1", port, ChannelCredentials.Insecure);
            var rest = new HealthCheckRestService(new Health.HealthClient(channel), config, requestManagement);
            // rest.Start runs on its own background thread, so Main goes on to the client calls.
            new Thread(rest.Start) { IsBackground = true }.Start();
            Console.WriteLine($"gRPC on 127.0.0.1:{port}, REST on port {config.RestPort}");

            var client = new Connector.ConnectorClient(channel);
            MetaInfo metaInfo = client.GetMetaInfo(new MetaInfoRequest());
            Console.WriteLine($"GetMetaInfo: {metaInfo.Name} {metaInfo.Version} by {metaInfo.Developer}");
            // The same XML request is sent twice; with AsJson set, the reply data comes back as
            // JSON.
            const string command = "<QvxRequest><Command>QVX_GENERIC_COMMAND</Command><Parameters><String>HaveStarField</String></Parameters></QvxRequest>";
            Console.WriteLine("ExecuteGenericCommand: " + client.ExecuteGenericCommand(new RawGenericCommand { Command = command }).Data);
            Console.WriteLine("ExecuteGenericCommand (JSON): " + client.ExecuteGenericCommand(new RawGenericCommand { Command = command, AsJson = true }).Data);

            var dataRequest = new DataRequest
            {
                Connection = new ConnectionInfo { ConnectionString = "Rows=5;" },
                SessionInfo = new SessionInfo { ReloadId = "reload-1" },
                Parameters = new DataParameters { Statement = "SELECT * FROM Numbers" }
            };
            using (var call = client.GetData(dataRequest))
            {
                // The table header comes in a binary response header, not in the stream; reading
                // Result blocks until the server has sent the headers.
                var header = GetDataResponse.Parser.ParseFrom(call.ResponseHeadersAsync.Result.GetValueBytes("x-garvovex-getdata-bin"));
                Console.WriteLine($"GetData: table {header.TableName}, fields {string.Join(", ", header.FieldInfo.Select(f => f.Name))}");
                // A streamed message may carry several rows; with Rows=5 this prints 1 1, 2 4, and
                // so on up to 5 25.
                while (call.ResponseStream.MoveNext(CancellationToken.None).Result)
                    foreach (var row in call.ResponseStream.Current.Rows)
                        Console.WriteLine($"  {row.Values[0].Integer} {row.Values[1].Text}");
            }

            Console.WriteLine("Health.Check: " + new Health.HealthClient(channel).Check(new HealthCheckRequest()).Status);
            using (var web = new WebClient())
            {
                Console.WriteLine("GET /health: " + web.DownloadString($"http://127.0.0.1:{config.RestPort}/health"));
                Console.WriteLine("GET /readiness: " + web.DownloadString($"http://127.0.0.1:{config.RestPort}/readiness"));
            }

            // Request management is stopped first, then REST, and the client channel is closed
            // before the server.
            requestManagement.RequestShutdown();
            rest.Stop();
            channel.ShutdownAsync().Wait();
            server.ShutdownAsync().Wait();
            return 0;
        }
    }
}
