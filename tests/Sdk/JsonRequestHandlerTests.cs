/*
 * Routes JSON requests through a handler subclass that registers only "getConnectionString". The
 * Source double serves as both the source connection factory and the connection. The connection
 * test passes only for host "h", and its result decides Success. The first test also checks that
 * handling a request removes aged table-info cache files from the app folder and leaves other
 * files alone.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Source;
using IxroRa.Qvx.QvxLibrary;
using Xunit;

namespace Tests.Sdk
{
    public class JsonRequestHandlerTests
    {
        /// <summary>
        /// Registers the one command that the tests call by name.
        /// </summary>
        private sealed class Handler : JsonRequestHandlerBase
        {
            public Handler(IContainer container) : base(container)
            {
            }

            protected override void RegisterCommands(IContainer container)
            {
                // Resolves the command and its parameter factory from the same container. The name
                // must match the method string the tests pass.
                RegisterCommand("getConnectionString", container.Resolve<GetConnectionStringCommand>(), container.Resolve<GetConnectionStringCommandParametersFactory>());
            }
        }

        /// <summary>The source the connection test reaches: it accepts host "h" only.</summary>
        private sealed class Source : ISourceConnectionFactory, ISourceConnection
        {
            /// <summary>
            /// Set by Create, which must therefore run before TestConnect reads the host from it.
            /// </summary>
            private IConnectionProperties properties;
            public ISourceConnection Create(IConnectionProperties connectionProperties) { properties = connectionProperties; return this; }
            public bool TestConnect(EngineCallContext context, out string message, out string detailMessage, string connectionName = null, string connectionId = null)
            {
                // The message is always set; the outcome depends only on whether the host equals
                // "h".
                message = "host unknown";
                detailMessage = properties.GetConnectionProperty("host").Value;
                return detailMessage == "h";
            }
            public void Connect(EngineCallContext engineCallContext) { }
            public void Close() { }
            public void Dispose() { }
            public object NativeConnection => null;
            public IConnectionProperties ConnectionProperties => properties;
            public bool IsConnected => false;
        }

        /// <summary>
        /// Builds on the SDK metadata container, with Source registered as the source connection
        /// factory.
        /// </summary>
        private static IJsonRequestHandler CreateHandler()
        {
            var builder = SdkMetadata.CreateBuilder();
            builder.RegisterType<Source>().As<ISourceConnectionFactory>();
            builder.RegisterType<GetConnectionStringCommand>();
            builder.RegisterType<GetConnectionStringCommandParametersFactory>();
            return new Handler(builder.Build());
        }

        /// <summary>
        /// The properties JSON leaves the password empty. The fourth argument, a credentials JSON,
        /// supplies "pw" in its place.
        /// </summary>
        private static DataContractResponse Request(IJsonRequestHandler handler, string method, string host)
        {
            var json = "{\"propertiesList\":[{\"name\":\"host\",\"value\":\"" + host + "\"},{\"name\":\"userid\",\"value\":\"u\"},{\"name\":\"password\",\"value\":\"\"}]}";
            var context = new EngineCallContext { ClientSessionId = "session-1" };
            return handler.HandleJsonRequest(method, string.Empty, string.Empty, string.Empty,
                new[] { method, json, "u", "[{\"name\":\"password\",\"value\":\"pw\"}]" }, context);
        }

        [Fact]
        public void GetConnectionString_request_answers_the_connection_string_and_the_credentials()
        {
            // The request's cache cleanup deletes only the table-info files older than a day from the app folder.
            Directory.CreateDirectory(PathService.AppDataPath);
            // Both files are dated two days back, so only the name pattern decides which one the
            // cleanup removes.
            var files = new[] { "tableinfo_old.cached", "a.txt" }.Select(name => Path.Combine(PathService.AppDataPath, name)).ToArray();
            foreach (var file in files)
            {
                File.WriteAllText(file, "");
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-2));
            }

            var response = Request(CreateHandler(), "getConnectionString", "h");
            Assert.False(File.Exists(files[0]));
            Assert.True(File.Exists(files[1]));
            // Removes the file the cleanup left behind.
            File.Delete(files[1]);

            Assert.True(response.Success);
            Assert.Equal("session-1", response.SessionId);
            var json = response.ToJson();
            // mode takes its default "a" and timeout its execution default 30, with no password.
            // The escaped quote shows the string ends inside a JSON value, and the credentials
            // come separately in their escaped form.
            Assert.Contains("host=h;userid=u;mode=a;timeout=30;\\\"", json);
            Assert.DoesNotContain("password=", json);
            Assert.Contains("\"credentialsConnectionString\":\"password%2pw%1\"", json);
        }

        [Fact]
        public void Failed_connection_test_and_unknown_method_answer_unsuccessfully()
        {
            var handler = CreateHandler();

            // Any host other than "h" fails the connection test, and its message reaches the JSON.
            var failed = Request(handler, "getConnectionString", "elsewhere");
            Assert.False(failed.Success);
            Assert.Contains("host unknown", failed.ToJson());

            // A method that was never registered answers unsuccessfully.
            Assert.False(Request(handler, "noSuchMethod", "h").Success);
        }
    }
}
