/*
 * Checks the extractor's start-up from two sides: the Autofac container that
 * Program.BuildContainer builds, and the built executable launched as a child process under mono.
 * The container test asks the resolved JSON request handler for each command name and requires
 * both a command and a parameters factory. The process tests go through RunProgram, which gives
 * each run a fresh temporary working folder and no console input, and reads back the exit code,
 * the standard output and the log file the program writes there.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autofac;
using Garvovex.Connectors.Extractor;
using Garvovex.Connectors.SDK.Common.JSON;
using Xunit;

namespace Tests.Extractor
{
    /// <summary>
    /// The program's start: its container, and the program itself run under Mono as the engine or a user starts it.
    /// </summary>
    public class ExtractorStartTests
    {
        [Fact]
        public void Container_resolves_every_registered_command()
        {
            using (var container = Program.BuildContainer())
            {
                // GetCommand is called through JsonRequestHandlerBase, so the resolved handler
                // must be of that type; otherwise the cast gives null and the loop throws on its
                // first name.
                var handler = container.Resolve<IJsonRequestHandler>() as JsonRequestHandlerBase;
                foreach (var name in new[] { "getConnectionString", "getConnectionInfo", "testConnection", "getDatabases", "getOwners",
                    "getTables", "getTablesFromHierarchy", "getFields", "getPreview", "getSelectScript", "getSelectInfo",
                    "getGeneratedScript", "getInputOptions", "executeCommand", "ExecuteSql", "getConnectorCapabilities" })
                {
                    var registration = handler.GetCommand(name);
                    // Passing the name as the message makes a failure report which command lacks a
                    // registration.
                    Assert.True(registration?.Command != null && registration.ParametersFactory != null, name);
                }
            }
        }

        [Fact]
        public void Help_mode_prints_the_usage()
        {
            var (exitCode, output, _) = RunProgram("-?");
            Assert.Equal(0, exitCode);
            Assert.Contains("/service", output);
            Assert.Contains("Copyright", output);
        }

        [Fact]
        public void Service_mode_without_a_licence_file_refuses_the_load()
        {
            var server = new SapExtractorServer.SapServer();
            // The port the server returns is the one placed in SRVPORT below.
            int port = server.Start(0);
            try
            {
                var (exitCode, _, log) = RunProgram("-mode", "Service",
                    "-connectstring", $"SRVHOST=127.0.0.1;SRVPORT={port};userid=u;password=p;TimeoutInit=30;TimeoutActivity=30;TimeoutData=30",
                    "-selectstring", "EXTRACTOR 0FI_GL_4 TFRMETHOD T UPDMODE F EXTRLANGUAGE E LOGSYS LS_DEV",
                    "-filepath", "out.qvx");
                // Any failure would give a non-zero exit code, so the log text is what ties this
                // refusal to the licence check.
                Assert.NotEqual(0, exitCode);
                Assert.Contains("License file not found", log);
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the server listening.
                server.Stop();
            }
        }

        /// <summary>
        /// Runs the program built beside the tests under Mono, in a folder of its own (Help and Service mode log in
        /// its Log folder); gives the exit code, the output and the log.
        /// </summary>
        private static (int, string, string) RunProgram(params string[] args)
        {
            // The log path is fixed relative to the working folder, so a new GUID-named folder per
            // run keeps one run from reading another's log.
            var home = Path.Combine(Path.GetTempPath(), "extractor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Garvovex.Connectors.Extractor.exe");
            // Each argument is wrapped in double quotes so a value containing spaces or
            // semicolons, such as the connect string, reaches the program as one argument.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                WorkingDirectory = home
            };
            using (var process = Process.Start(start))
            {
                // Closing standard input gives the program end-of-input at once, so a run cannot
                // sit waiting for typed input.
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                // The test fails if the process is still running after 60 seconds.
                Assert.True(process.WaitForExit(60000));
                var logFile = Path.Combine(home, "Log", "Extractor.log");
                var log = File.Exists(logFile) ? File.ReadAllText(logFile) : string.Empty;
                Directory.Delete(home, true);
                return (process.ExitCode, output, log);
            }
        }
    }
}
