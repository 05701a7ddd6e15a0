/*
 * Drives Server.Run end to end from the engine's side of the command pipe: each test starts the
 * server on a worker task, plays the engine on a pipe with a fresh name, and waits up to 30
 * seconds for the run to end. The first test follows the engine's order of calls (wait for the
 * program, list tables, connect, load an extractor into a data pipe, terminate) against an
 * in-process SAP extractor server. The second sends a truncated XML packet and expects the loop to
 * end with a disconnect reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Garvovex.Connectors.Extractor;
using Garvovex.Connectors.SDK.Common;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.License;
using Garvovex.Connectors.SDK.Common.Windows;
using EngineHost = Stubs.Engine.EngineHost;
using Tests.Qvx;
using Xunit;

namespace Tests.AppClient
{
    /// <summary>
    /// Server.Run in AppClient mode, as the engine starts the program: over a real command pipe whose engine end
    /// the test holds, with the start's container behind the licence check (FreeLicenseValidator).
    /// </summary>
    [Collection("QVX data writer")]
    public class AppClientTests
    {
        /// <summary>
        /// Server.Run is started on a pool thread so the test thread stays free to play the engine;
        /// the task's int is what Run returns, which the first test expects to be 0 after a clean
        /// terminate.
        /// </summary>
        private static Task<int> RunServer(IContainer container, string pipeName) =>
            Task.Run(() => new Server(container, container.Resolve<IJsonRequestHandler>(), new EditRequestHandler(container))
                .Run(ExecutionMode.AppClient, new Dictionary<string, string>(), pipeName, "0"));

        private static IContainer BuildContainer() =>
            Program.BuildContainer(b => b.RegisterType<FreeLicenseValidator>().As<ILicenseValidator>());

        [Fact]
        public void Engine_lists_tables_connects_loads_rows_from_the_data_pipe_and_terminates()
        {
            var sap = new SapExtractorServer.SapServer();
            // The port Start returns is the one written into SRVPORT below, so the connection
            // string reaches this server.
            int port = sap.Start(0);
            var output = Path.Combine(Path.GetTempPath(), "appclient-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(output);
            var pipeName = "engine_" + Guid.NewGuid().ToString("N");
            try
            {
                using (var container = BuildContainer())
                using (var host = new EngineHost(pipeName) { OutputDirectory = output })
                {
                    var run = RunServer(container, pipeName);
                    Assert.True(host.WaitForProgram(TimeSpan.FromSeconds(30)));
                    var connection = $"SRVHOST=127.0.0.1;SRVPORT={port};userid=u;password=p;logonlanguage=E;TimeoutInit=30;TimeoutActivity=30;TimeoutData=30";

                    var tables = host.Send("QVX_GENERIC_COMMAND", "JsonRequest", "getTables", connection, "", "", Guid.NewGuid().ToString(), "", "");
                    Assert.Equal("QVX_OK", tables.Result);
                    Assert.Contains("\"0MATERIAL_ATTR\"", tables.OutputValues[0]);

                    Assert.Equal("QVX_OK", host.Send("QVX_CONNECT", connection).Result);
                    var load = host.Execute("EXTRACTOR 0FI_GL_4 TFRMETHOD T UPDMODE F EXTRLANGUAGE E LOGSYS LS_DEV WHERE BUKRS I EQ 1000", "qvxdata1");
                    Assert.Equal("QVX_OK", load.Result);
                    Assert.True(load.Table.Complete);
                    Assert.Equal(new[] { "BUKRS", "GJAHR", "BELNR", "BUDAT", "CPUTM", "DMBTR", "WAERS" }, load.Table.Fields.Select(f => f.Name));
                    // Index 2 is BELNR in the field list checked above, and values are trimmed
                    // before they are compared.
                    Assert.Equal(new[] { "0100000001", "0100000002", "0100000003" }, load.Table.Rows.Select(r => r[2].ToString().Trim()));

                    Assert.Equal("QVX_OK", host.Send("QVX_TERMINATE").Result);
                    // The run's task is only expected to finish once QVX_TERMINATE has been
                    // answered, so the wait comes after it.
                    Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Equal(0, run.Result);
                }
            }
            finally
            {
                sap.Stop();
                // Recursive, as the directory may hold files the run wrote there.
                Directory.Delete(output, true);
            }
        }

        [Fact]
        public void Malformed_packet_is_answered_with_disconnected_and_ends_the_loop()
        {
            var pipeName = "engine_" + Guid.NewGuid().ToString("N");
            using (var container = BuildContainer())
            using (var engine = new NamedPipeServerStream(pipeName, PipeDirection.InOut))
            {
                var run = RunServer(container, pipeName);
                engine.WaitForConnection();
                CommandPipeTests.WritePacket(engine, "<QvxRequest><Command>");
                var reply = CommandPipeTests.ReadPacket(engine).DocumentElement;
                Assert.Equal("QVX_DISCONNECTED", reply["Result"].InnerText);
                Assert.Equal("Received malformed packet.", reply["ErrorMessage"].InnerText);
                // Only the end of the loop is checked here, not the exit code the run returns.
                Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            }
        }
    }
}
