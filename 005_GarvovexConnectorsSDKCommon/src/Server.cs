/*
 * Hosts a connector process. Run picks an execution mode from the parsed command line and then
 * does one of four things: it serves QVX commands over a named pipe, writes one query result to a
 * QVX file, shows the connect and select dialogs, or prints help. In pipe mode GetRequest reads
 * each request, which is decrypted and offered to event middleware. HandleRequest then sends it to
 * a per-command handler, and the reply is encrypted and sent back; this repeats until
 * QVX_TERMINATE arrives or a read fails. The handlers share one QvxPipeConnection in Connection,
 * which QVX_CONNECT creates and QVX_DISCONNECT, QVX_TERMINATE or a standalone run disposes, so
 * EXECUTE only works after a CONNECT. Execute errors reported by the connection are kept for
 * QVX_GET_EXECUTE_ERROR, and JSON generic commands go to the injected handler while optional
 * metrics are updated.
 */
using Autofac;
using Autofac.Core;
using Garvovex.Connectors.Common;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Encryption;
using Garvovex.Connectors.SDK.Common.Exceptions;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Qvx;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.Utilities;
using Garvovex.Connectors.SDK.Common.Utilities.EventAggregator;
using Garvovex.Connectors.SDK.Common.Utilities.EventAggregator.Events;
using Garvovex.Connectors.SDK.Common.Windows;
using Garvovex.Connectors.SDK.Qvx.Automation;
using IxroRa.Qvx.QvxLibrary;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;

namespace Garvovex.Connectors.SDK.Common
{
    /// <summary>
    /// One instance serves one process run. It is not built for concurrent requests, apart from the
    /// lock around the stored execute error.
    /// </summary>
    public class Server
    {
        /// <summary>
        /// Resolves connections, validators, command factories and the optional event aggregator.
        /// The constructor checks its ISourceConnection registrations.
        /// </summary>
        readonly IContainer container;
        readonly IJsonRequestHandler jsonRequestHandler;
        readonly IEditRequestHandler editRequestHandler;

        /// <summary>
        /// The live connection between QVX_CONNECT and QVX_DISCONNECT or QVX_TERMINATE. It is null
        /// when not connected, and HandleConnect and HandleExecute branch on that.
        /// </summary>
        internal QvxPipeConnection Connection { get; private set; }

        /// <summary>
        /// Looked up by execute id when the GetExecuteProgress JSON method is called. An unknown id
        /// yields a fresh ExecuteInfo.
        /// </summary>
        Dictionary<String, ExecuteInfo> executeInfoMap = new Dictionary<string, ExecuteInfo>();
        IxroRa.Qvx.QvxLibrary.QvxCommandPipe? commandPipe; // must be nullable due to way code is written, but will never actually be null
        /// <summary>
        /// Set by the app-client Run and passed to the edit-connect and edit-select dialogs.
        /// </summary>
        String? parentWindow;
        private readonly object _mExecuteErrorLocker = new object();
        /// <summary>
        /// Generic command names such as "JsonRequest" match case-insensitively and without culture
        /// rules.
        /// </summary>
        private static readonly StringComparer _stringComparer = StringComparer.InvariantCultureIgnoreCase;
        /// <summary>
        /// A lazy cache of the data sources used by GetDataSourceId. It stays null until the first
        /// lookup and is an empty list if loading failed, so a failed load is not retried.
        /// </summary>
        List<DataSourceInfo>? dataSources = null;
        /// <summary>
        /// Set by GetStreamingErrorMessage when a zero-row execute has a stored error to report.
        /// HandleExecuteAndException reads it to decide whether to pass that message on.
        /// </summary>
        bool hasStreamingError = false;
        /// <summary>
        /// The reply built by OnError during an execute. It is read through MExecuteError, which
        /// takes the lock, because the connection may report errors from another thread.
        /// </summary>
        private static QvxReply? _mExecuteError;

        /// <summary>
        /// Stays null unless the REST API has been started. Every metrics update checks it first.
        /// </summary>
        ConnectorMetrics? connectorMetrics;

        /// <summary>
        /// Win32 call, used by RunHelp with -1 to attach to the parent process console so help text
        /// reaches the command window.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern Boolean AttachConsole(Int32 processId);

        /// <summary>
        /// Detaches from the console attached by AttachConsole.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern Boolean FreeConsole();

        public Server(IContainer container, IJsonRequestHandler jsonRequestHandler, IEditRequestHandler editRequestHandler)
        {
            // Validates before storing anything, so a bad registration throws from the constructor
            // and no Server is created.
            ValidateContainerRegistration(container);
            this.container = container;
            this.jsonRequestHandler = jsonRequestHandler;
            this.editRequestHandler = editRequestHandler;
        }

        private static void ValidateContainerRegistration(IContainer container)
        {
            // Any registered component whose implementation type implements ISourceConnection must
            // be ExternallyOwned. Autofac then never disposes those instances, and their lifetime
            // is left to the code holding them, such as the Close and Dispose calls in
            // HandleStandalone. Any other ownership throws InvalidConfigurationException.
            Type sourceConnectionType = typeof(ISourceConnection);

            // Make sure ISourceConnection is only registered with ExternallyOwned
            foreach (var registration in container.ComponentRegistry.Registrations)
            {
                if (registration.Activator.LimitType.GetInterfaces().Contains(sourceConnectionType) &&
                    registration.Ownership != InstanceOwnership.ExternallyOwned)
                {
                    throw new InvalidConfigurationException("ISourceConnection must be registered as ExternallyOwned");
                }
            }
        }

        /// <summary>
        /// Reads and writes go through _mExecuteErrorLocker because OnError may set the value while
        /// a request handler reads it.
        /// </summary>
        private QvxReply? MExecuteError
        {
            get
            {
                lock (_mExecuteErrorLocker)
                {
                    return _mExecuteError;
                }
            }

            set
            {
                lock (_mExecuteErrorLocker)
                {
                    _mExecuteError = value;
                }
            }
        }

        /// <summary>
        /// Returns the process exit code. AppClient serves the pipe, Service and AutoTest write one
        /// QVX file, Interactive shows dialogs and Help prints usage. gRPC mode is rejected with 1.
        /// </summary>
        public int Run(ExecutionMode executionMode, Dictionary<string, string> namedArgs, string pipeName, string parentWindow = null)
        {
            SdkLogger.Debug($"Server.Run(), executionMode={executionMode}, pipeName={pipeName} parentWindow={parentWindow}");

            int result;
            switch (executionMode)
            {
                case ExecutionMode.AppClient:
                    result = Run(parentWindow, pipeName);
                    break;
                case ExecutionMode.Interactive:
                    result = RunInteractive(namedArgs);
                    break;
                case ExecutionMode.Service:
                    // Tracks only the two required arguments. A missing filepath is logged, but
                    // RunService then falls back to a generated temp path.
                    bool missingNamedArg = false;
                    if (!namedArgs.ContainsKey("connectstring"))
                    {
                        SdkLogger.Error(LocalizableResourcesUI.CommandLineConnectStringMustBeSpecified);
                        missingNamedArg = true;
                    }
                    if (!namedArgs.ContainsKey("selectstring"))
                    {
                        SdkLogger.Error(LocalizableResourcesUI.CommandLineSelectStringMustBeSpecified);
                        missingNamedArg = true;
                    }
                    if (!namedArgs.ContainsKey("filepath"))
                    {
                        SdkLogger.Error(LocalizableResourcesUI.CommandLineFilePathMustBeSpecified);
                    }
                    // For example, without selectstring the error is logged and the exit code is
                    // 1; RunService is not called.
                    result = missingNamedArg ? 1 : RunService(namedArgs);
                    break;
                case ExecutionMode.Grpc:
                    Console.WriteLine("ERROR - gRPC mode is only supported for .NET Core");
                    result = 1;
                    break;
                // The input file is XML whose root has connectstring, selectstring and filepath
                // child elements. Those values are copied into namedArgs, and then the normal
                // service path runs.
                case ExecutionMode.AutoTest:     //use inputfile with path to xml from SA Test Tools to create qvx file for automated testing
                    if (!namedArgs.ContainsKey("inputfile"))
                    {
                        Console.WriteLine("Please specify inputfile parameter path to XML file containing connectstring, selectstring and filepath");
                        result = 1;
                    }
                    else
                    {
                        var xDoc = new XmlDocument();
                        // The resolver is cleared so the XML load does not fetch external
                        // references named in the file.
                        xDoc.XmlResolver = null;
                        xDoc.LoadXml(File.ReadAllText(@namedArgs["inputfile"]));

                        namedArgs["connectstring"] = xDoc.DocumentElement["connectstring"].InnerText;
                        namedArgs["selectstring"] = xDoc.DocumentElement["selectstring"].InnerText;

                        var filepath = xDoc.DocumentElement["filepath"].InnerText;
                        namedArgs["filepath"] = filepath;

                        // Any output file from an earlier test run is removed before the new file
                        // is written.
                        if (File.Exists(filepath))
                        {
                            File.Delete(filepath);
                            SdkLogger.Debug($"Deleted output file, executionMode={executionMode}, file={filepath}");
                        }

                        result = RunService(namedArgs);
                    }
                    break;
                case ExecutionMode.Help:
                    result = RunHelp();
                    break;
                default:
                    // Any mode not listed, including values produced by a failed parse, ends the
                    // process with an exception rather than an exit code.
                    throw new NotImplementedException($"Unexpected ExecutionMode '{executionMode}'");
            }

            SdkLogger.Debug($"Server.Run(), executionMode={executionMode}, pipeName={pipeName}");

            return result;
        }

        /// <summary>
        /// Does nothing and returns 0 when there is no config or the port is 0 or negative.
        /// Otherwise it starts the REST API, keeps its metrics so the request handlers can update
        /// them, and blocks this thread until serviceShutdownEvent is signalled.
        /// </summary>
        private int RunConnectorServiceRestApi(GrpcConfigInfo grpcConfig, ManualResetEvent serviceShutdownEvent)
        {
            if (null == grpcConfig || grpcConfig.RestPort <= 0)
                return 0;

            try
            {
                var connectorApi = new ConnectorServiceRestApi(grpcConfig.RestPort);

                this.connectorMetrics = connectorApi.ConnectorMetrics;

                // wait until service is shutdown
                serviceShutdownEvent.WaitOne();
            }
            catch (Exception ex)
            {
                SdkLogger.Error("EXCEPTION IN RunConnectorServiceRestApifor port " + grpcConfig.RestPort.ToString() + ": " + ex.Message);
                SdkLogger.Error(ex.StackTrace);
            }
            // Exceptions from starting or waiting are logged, and the method still returns 0.
            return 0;
        }

        /// <summary>
        /// A pipe loop built on ConnectorQvxServer, named after the entry assembly. Unlike the
        /// app-client Run, it does not decrypt requests, encrypt replies or publish middleware
        /// events. pipeName is used only in the log message.
        /// </summary>
        private int RunCommandPipe(string pipeName)
        {
            try
            {
                Process thisProcess = Process.GetCurrentProcess();

                String? consumerProcessName = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;

                var server = new ConnectorQvxServer(System.Reflection.Assembly.GetEntryAssembly().Location, msg => { SdkLogger.Info(msg); }, consumerProcessName);
                server.Attach(thisProcess);
                server.Listen();

                // The pipe from the listening server is wrapped so the shared GetRequest and
                // SendReply code can use commandPipe.
                commandPipe = new QvxCommandPipe(new DummyServer(), server.CommandPipe);

                SdkLogger.Debug(string.Format("Command pipe '{0}' created and listening...", pipeName));

                while (true)
                {
                    SdkLogger.Debug("GetRequest() calling");

                    var request = GetRequest();
                    // A null request means GetRequest already sent QVX_DISCONNECTED after a read
                    // failure, so the loop ends.
                    if (request == null)
                    {
                        SdkLogger.Warn("REQUEST WAS NULL! TERMINATING");
                        break;
                    }
                    SdkLogger.Debug("GetRequest() returned");

                    var engineCallContext = EngineCallContextFactory.Create(request);
                    SdkLogger.Debug($"RECEIVED: {SdkLogHelper.Format(request)}", engineCallContext);

                    var response = HandleRequestAndException(request, engineCallContext);
                    SdkLogger.Debug($"SENDING: {SdkLogHelper.Format(response)}", engineCallContext);

                    commandPipe.SendReply(response, engineCallContext);

                    // Checked after the reply is sent, so the engine gets the reply to
                    // QVX_TERMINATE before the loop exits.
                    if (request.Command == QvxCommand.QVX_TERMINATE)
                    {
                        SdkLogger.Debug("TERMINATING", engineCallContext);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                SdkLogger.Error("EXCEPTION IN Server.RunCommandPipe(): " + ex.Message);
                SdkLogger.Error(ex.StackTrace);
            }
            return 0;
        }

        /// <summary>
        /// The app-client pipe loop. It connects to the engine's named pipe and then, for each
        /// request, reads, decrypts, lets middleware inspect or replace it, handles it, encrypts
        /// the reply and sends it. It ends on QVX_TERMINATE, a failed read, or an exception, which
        /// is logged; the return value is 0 in every case.
        /// </summary>
        private int Run(string? theParentWindow, string pipeName)
        {
            try
            {
                parentWindow = theParentWindow;
                // Connect to the QVX process
                commandPipe = QvxCommandPipe.Connect(new DummyServer(), pipeName);
                SdkLogger.Debug(String.Format("Command pipe '{0}' connected...", pipeName));
                while (true)
                {
                    QvxReply? response = null;

                    SdkLogger.Debug("GetRequest() calling");

                    var request = GetRequest();
                    if (request == null)
                    {
                        SdkLogger.Warn("REQUEST WAS NULL! TERMINATING");
                        break;
                    }
                    SdkLogger.Debug("GetRequest() returned");

                    // Decryption happens before the call context and the middleware event are
                    // built, so both see the plain request.
                    QvxEncryptor.DecryptRequest(container, request);

                    var engineCallContext = EngineCallContextFactory.Create(request);

                    // Sets the engine context on LoggingService so logging during the handling of
                    // this request is tied to it.
                    LoggingService.SetEngineContext(engineCallContext);

                    // Log request       
                    SdkLogger.Debug($"RECEIVED: {SdkLogHelper.Format(request)}", engineCallContext);

                    // Proxy the request for middleware
                    var requestReceivedEvent = new RequestReceivedEventProxy(request);
                    PublishEvents(requestReceivedEvent);

                    // UseModifiedRequest handles the request the middleware put in the event.
                    // UsePreparedReply sends the middleware's reply without handling. Continue
                    // handles the request as read. DontProcess leaves response null, and that null
                    // is passed on to EncryptReply and SendReply. Any other value throws, which
                    // ends the loop through the outer catch.
                    switch (requestReceivedEvent.Feedback)
                    {
                        case QvxCommandProxyFeedback.UseModifiedRequest:
                            request = requestReceivedEvent.Request;
                            // Allow to continue running:
                            response = HandleRequestAndException(request, engineCallContext);
                            break;
                        case QvxCommandProxyFeedback.UsePreparedReply:
                            response = requestReceivedEvent.Reply;
                            // No further execution
                            break;
                        case QvxCommandProxyFeedback.Continue:
                            response = HandleRequestAndException(request, engineCallContext);
                            break;
                        case QvxCommandProxyFeedback.DontProcess:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("Unknown feedback code in the QVX Request Proxy");
                    }

                    // Log response
                    SdkLogger.Debug($"SENDING: {SdkLogHelper.Format(response)}", engineCallContext);

                    // Encrypt the data (if necessary)
                    QvxEncryptor.EncryptReply(container, request, response);

                    commandPipe.SendReply(response, engineCallContext);
                    if (request.Command == QvxCommand.QVX_TERMINATE)
                    {
                        SdkLogger.Debug("TERMINATING", engineCallContext);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                SdkLogger.Error("EXCEPTION IN Server.Run(): " + ex.Message);
                SdkLogger.Error(ex.StackTrace);
            }
            return 0;
        }

        /// <summary>
        /// Writes one query result to a file. The exit code is the numeric QvxResult of the
        /// standalone run, or 1 when it throws. A reply with an error message is only logged and
        /// still returns its own result code.
        /// </summary>
        private int RunService(Dictionary<string, string> namedArgs)
        {
            string connectString = namedArgs["connectstring"];
            string selectString = namedArgs["selectstring"];
            // A generated temp path is the default and is replaced when filepath was passed.
            string filePath = GenerateTempFilePath(string.Empty);

            if (namedArgs.ContainsKey("filepath"))
            {
                filePath = namedArgs["filepath"];
            }

            QvxReply result;

            try
            {
                result = RunStandalone(string.Empty, connectString, filePath, selectString);
                if (string.IsNullOrEmpty(result.ErrorMessage))
                {
                    SdkLogger.Info(string.Format(LocalizableResourcesUI.QvxFileCreationComplete, filePath));
                }
                else
                {
                    SdkLogger.Error(string.Format(LocalizableResourcesUI.QvxFileCreationError, filePath, result.ErrorMessage));
                }
            }
            catch (Exception ex)
            {
                SdkLogger.Error(string.Format(LocalizableResourcesUI.QvxFileCreationException, filePath, ex.GetBaseException().Message), ex);
                return 1;
            }

            return (int)result.Result;
        }

        /// <summary>
        /// Shows the connect dialog. With a "metadata" argument it writes the type metadata as CSV;
        /// otherwise it shows the select dialog and writes a QVX file. The outcome is reported in
        /// message boxes and the exit code is 0 whatever the outcome.
        /// </summary>
        private int RunInteractive(Dictionary<string, string> namedArgs)
        {
            try
            {
                var connection = StandaloneUtils.ShowConnectDialog(container);

                // A null connection from the dialog skips all further work.
                if (connection != null)
                {
                    // Converted before either branch. Only the QVX branch uses the string; the
                    // metadata branch works from the connection object.
                    string connectionString = connection.ToGarvovexConnectionString(false);

                    if (namedArgs.ContainsKey("metadata"))
                    {
                        var metadataInfos = StandaloneUtils.GetTypeMetadata(container, connection);
                        var filePath = GenerateTempFilePath(string.Empty, "csv");

                        WriteMetadataToDisk(metadataInfos, filePath);

                        System.Windows.MessageBox.Show($"The generated data type metadata file can be found here:{Environment.NewLine}{Environment.NewLine}{filePath}", "Connector Data Type Metadata Creation Complete");
                    }
                    else
                    {
                        string selectString = StandaloneUtils.ShowSelectDialog(container, connection);

                        // An empty select string skips the run without a message.
                        if (!string.IsNullOrEmpty(selectString))
                        {
                            DateTime startTime = DateTime.Now;
                            var filePath = GenerateTempFilePath(string.Empty);

                            var result = RunStandalone(string.Empty, connectionString, filePath, selectString);
                            if (string.IsNullOrEmpty(result.ErrorMessage))
                            {
                                // Elapsed wall-clock time. For example, a start at 10:00:00.0 and
                                // a finish at 10:00:02.5 give 00:00:02.5000000 in the log and the
                                // message box.
                                var timeSpan = new TimeSpan(DateTime.Now.Ticks - startTime.Ticks);

                                var executionTime = $"Run executed in {timeSpan}";
                                SdkLogger.Debug(executionTime);

                                System.Windows.MessageBox.Show($"The generated QVX file can be found here:{Environment.NewLine}{Environment.NewLine}{filePath}{Environment.NewLine}{Environment.NewLine} The {executionTime} ", "QVX File Creation Complete");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show($"An error occurred generating the QVX file: {Environment.NewLine}{Environment.NewLine}Result: {result.Result}{Environment.NewLine}{Environment.NewLine}{result.ErrorMessage}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"An exception occurred generating the QVX file: {Environment.NewLine}{Environment.NewLine}{ex.GetBaseException().Message}");
            }

            return 0;
        }

        /// <summary>
        /// Writes a comma-separated file. The header row holds the custom property keys of the
        /// first item. Each following row holds one item's values in double quotes, and every cell,
        /// including the last, is followed by a comma. For example, keys Name and Type with values
        /// a and b give the header Name,Type, and the row "a","b",. Columns only line up when every
        /// item lists its properties in the same order. An empty sequence writes an empty file.
        /// </summary>
        private void WriteMetadataToDisk(IEnumerable<MetadataInfo> metadataInfos, string filePath)
        {
            var metadataFileContents = new StringBuilder();

            string columnSeparator = ",";

            var firstInfo = metadataInfos.FirstOrDefault();
            if (firstInfo != null)
            {
                foreach (var customProperty in firstInfo.CustomProperties)
                {
                    metadataFileContents.Append(customProperty.Key);
                    metadataFileContents.Append(columnSeparator);
                }

                metadataFileContents.AppendLine();
            }

            foreach (var metadataInfo in metadataInfos)
            {
                foreach (var customProperty in metadataInfo.CustomProperties)
                {
                    metadataFileContents.AppendFormat("\"{0}\"", customProperty.Value);
                    metadataFileContents.Append(columnSeparator);
                }

                metadataFileContents.AppendLine();
            }

            File.WriteAllText(filePath, metadataFileContents.ToString());
        }

        /// <summary>
        /// Builds a standalone request from its parameters: query in slot 0, pipe name in 1,
        /// connect string in 2, target path in 3. HandleStandalone reads slots 0, 2 and 3. The
        /// request is offered to middleware before handling.
        /// </summary>
        private QvxReply RunStandalone(string pipeName, string connectString, string targetPath, string standaloneQuery)
        {
            var request = GetStandaloneRequest();
            request.Parameters[0] = standaloneQuery;
            request.Parameters[1] = pipeName;
            request.Parameters[2] = connectString;
            request.Parameters[3] = targetPath;
            var engineCallContext = EngineCallContextFactory.Create(request);

            // Proxy the request for middleware
            var requestReceivedEvent = new RequestReceivedEventProxy(request);
            PublishEvents(requestReceivedEvent);

            // Continue calls HandleRequest directly, without the exception wrapper, so failures
            // reach the callers' catch blocks. UsePreparedReply returns the middleware reply. Any
            // other feedback throws.
            switch (requestReceivedEvent.Feedback)
            {
                case QvxCommandProxyFeedback.Continue:
                    return HandleRequest(request, engineCallContext);
                case QvxCommandProxyFeedback.UsePreparedReply:
                    return requestReceivedEvent.Reply;
                default:
                    throw new Exception("Not expected feedback in this flow ");
            }
        }

        /// <summary>
        /// Prints the localized usage text to the console of the process that started this one and
        /// then detaches. Returns 0.
        /// </summary>
        private int RunHelp()
        {
            AttachConsole(-1);

            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_Usage, Environment.NewLine);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_Header);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_AppClient);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_Service, Environment.NewLine);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_Interactive, Environment.NewLine);
            Console.WriteLine(Environment.NewLine);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_PressEnter);

            FreeConsole();

            return 0;
        }

        /// <summary>
        /// Publishing is optional. When no IEventAggregator is registered the event is not
        /// published and stays as its constructor left it.
        /// </summary>
        private void PublishEvents<TEvent>(TEvent message)
            where TEvent : EventBase
        {
            IEventAggregator? eventAggregator;
            bool resolved = container.TryResolve(out eventAggregator);

            if (resolved)
            {
                eventAggregator.Publish(message);
            }
        }

        /// <summary>
        /// Maps a connection string to a data source id using the data sources from the command
        /// factory. Empty input gives an empty id. The source list is loaded once and cached; a
        /// failure to load caches an empty list. Any lookup failure is logged and also gives an
        /// empty id.
        /// </summary>
        private string GetDataSourceId(string? connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return string.Empty;
            }

            var dataSourceId = string.Empty;

            try
            {
                if (dataSources == null)
                {
                    try
                    {
                        var commandFactory = container.Resolve<ICommandFactory>();
                        dataSources = CommandUtils.GetDataSources(commandFactory).ToList();
                    }
                    catch (Exception ex)
                    {
                        SdkLogger.Error("Error retrieving datasources for GetDataSourceId ", ex);
                        dataSources = new List<DataSourceInfo>();
                    }
                }

                dataSourceId = CommandUtils.GetDataSourceIdFromConnectionString(dataSources, connectionString);
            }
            catch (Exception ex)
            {
                SdkLogger.Error("Cannot extract DataSourceId from connection string.", ex);
            }

            return dataSourceId;
        }

        /// <summary>
        /// Resolves a new QvxGrpcConnection from the container. A resolve failure is logged and
        /// rethrown wrapped as InvalidConnectAndSelectException, which OnRequestComplete counts as
        /// an invalid request.
        /// </summary>
        private QvxConnection CreateGrpcConnection()
        {
            QvxConnection? connection = null;

            try
            {
                SdkLogger.Debug("gRPC - Connect call");
                connection = container.Resolve<QvxGrpcConnection>();
            }
            catch (Exception ex)
            {
                SdkLogger.Error($"Error in Connect: throwing {ex.GetType().Name}");
                throw InvalidConnectAndSelectException.Wrap(ex);
            }

            return connection;
        }

        /// <summary>
        /// Runs the statement through ExtractQuery against the connection's table list to get the
        /// table shape. It only requires a non-null connection, not a loaded table list, and logs
        /// and rethrows on failure.
        /// </summary>
        private QvxDataTable? GetTableMetadata(QvxConnection connection, string statement)
        {
            QvxDataTable? tableMetadata = null;
            try
            {
                SdkLogger.Debug("gRPC - GetTableMetadata() call... " + statement);
                ValidateConnectionState(connection, true);

                // Falls back to the unavailable context when the connection has none, so
                // ExtractQuery always gets a context.
                var callContext = (connection.CallContext != null) ? connection.CallContext : EngineCallContext.UnavailableEngineCallContext;

                tableMetadata = connection.ExtractQuery(statement, connection.MTables, callContext);
            }
            catch (Exception ex)
            {
                SdkLogger.Error($"Error in GetTableMetadata: throwing {ex.GetType().Name}", connection.CallContext ?? EngineCallContext.UnavailableEngineCallContext);
                throw;
            }

            return tableMetadata;
        }

        /// <summary>
        /// Starts streaming rows into destinationCollection when the connection is a
        /// QvxGrpcConnection and the caller's token is not yet cancelled. Cancelling the caller's
        /// token cancels the local source passed to StartGetData and, when the token can be
        /// cancelled, also aborts source reading. The local source and both registrations are
        /// disposed when StartGetData returns.
        /// </summary>
        private void GetData(QvxConnection connection, BlockingCollection<object[]> destinationCollection, GetDataOptions getDataOptions, ManualResetEventSlim getRowsReadyEvent, ManualResetEventSlim getRowsCompleteEvent, CancellationToken cancellationToken)
        {
            SdkLogger.Debug("gRPC - GetData() call...");

            CancellationTokenSource? localCancellationTokenSource = null;

            // Default registrations are used so the finally block can dispose them even when no
            // Register call was reached.
            CancellationTokenRegistration cancellationTokenRegistration = new CancellationTokenRegistration();
            CancellationTokenRegistration readingCancellationTokenRegistration = new CancellationTokenRegistration();
            try
            {
                localCancellationTokenSource = new CancellationTokenSource();

                cancellationTokenRegistration = cancellationToken.Register(() =>
                {
                    SdkLogger.Info("registered connector cancellation token callback called");
                    localCancellationTokenSource.Cancel();
                });

                // Any other connection type skips the data start without an error, and the method
                // still logs completion.
                QvxGrpcConnection grpcConnection = connection as QvxGrpcConnection;
                if (grpcConnection != null && !cancellationToken.IsCancellationRequested)
                {
                    if (cancellationToken.CanBeCanceled)
                    {
                        readingCancellationTokenRegistration = cancellationToken.Register(() =>
                        {
                            if (grpcConnection != null)
                            {
                                grpcConnection.AbortSourceReading();
                            }
                        });
                    }

                    grpcConnection.StartGetData(destinationCollection, getDataOptions, localCancellationTokenSource, getRowsReadyEvent, getRowsCompleteEvent);
                }

                SdkLogger.Debug("gRPC - GetData() call completing");
            }
            catch (Exception ex)
            {
                SdkLogger.Error($"Error in GetData: throwing {ex.GetType().Name}", connection.CallContext ?? EngineCallContext.UnavailableEngineCallContext);
                throw;
            }
            finally
            {
                if (localCancellationTokenSource != null)
                {
                    localCancellationTokenSource.Dispose();
                    cancellationTokenRegistration.Dispose();
                    readingCancellationTokenRegistration.Dispose();
                }
            }
        }

        /// <summary>
        /// Classifies a finished get-data request into metrics, checking in this order: success,
        /// cancelled, rejected while still initialising, invalid connect or select, otherwise
        /// failed with its state as a label. A rejection in any other state falls to the later
        /// checks. The active counters are decremented whenever metrics exist, even when info is
        /// null.
        /// </summary>
        private void OnRequestComplete(ExecuteInfo info)
        {
            try
            {
                if (connectorMetrics != null)
                {
                    if (info != null)
                    {
                        if (info.Result == ExecuteResult.Success)
                        {
                            connectorMetrics.DataRequestsSuccessCount.WithLabels("getdata").Inc();
                        }
                        else if (info.Result == ExecuteResult.Cancelled)
                        {
                            this.connectorMetrics.GetDataRequestsCancelledCount++;
                            connectorMetrics.DataRequestsCancelledCount.WithLabels("getdata").Inc();
                        }
                        else if (info.Result == ExecuteResult.Rejected && info.State == ExecuteState.Initialising)
                        {
                            this.connectorMetrics.DataRequestsRejectedCount++;
                        }
                        else if (info.Exception is InvalidConnectAndSelectException || info.IsConnectAndSelectValid == false)
                        {
                            connectorMetrics.DataRequestsInvalidCount.WithLabels("getdata").Inc();
                        }
                        else
                        {
                            connectorMetrics.DataRequestsFailedCount.WithLabels("getdata").Inc();
                            connectorMetrics.GetDataRequestFailedStates.WithLabels($"{info.State}").Inc();
                        }
                    }

                    connectorMetrics.ActiveGetDataRequests--;
                    connectorMetrics.ActiveDataRequests.WithLabels("getdata").Dec();
                }
            }
            catch (Exception ex)
            {
                SdkLogger.Error($"Error in OnRequestComplete: throwing {ex.GetType().Name}");
                throw;
            }
        }

        /// <summary>
        /// A null connection throws. With validateConnectionOnly that is the only check; otherwise
        /// the connection must also have a non-empty table list.
        /// </summary>
        private void ValidateConnectionState(QvxConnection? connection, bool validateConnectionOnly = false)
        {
            if (connection == null)
            {
                throw new NullReferenceException("The connection has not been set. Connect must be called first");
            }

            if (validateConnectionOnly)
                return;

            if (connection.MTables == null || connection.MTables.Count == 0)
            {
                throw new ApplicationException("The list of tables available to the connection has not been set.");
            }
        }

        /// <summary>
        /// Handles a generic command from a gRPC client. When the SESSIONINFO_HACK environment
        /// variable is non-empty and the request has no real user id, fixed session values are
        /// filled in first. Failures in that step are logged and ignored, and the command then goes
        /// through HandleGenericCommand with a context built from the possibly updated request.
        /// </summary>
        private QvxReply HandleGenericCommandFromGrpcClient(QvxRequest request)
        {
            // for now only, fill in the 'Session Info' parts of the request if it has not been provided by the client app (such as Garvovex Sense OnDemand)
            try
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SESSIONINFO_HACK")))
                {
                    if (string.IsNullOrEmpty(request.UserId) || request.UserId == QvxRequest.UserIdNotPassed || request.UserId == "NotInitialised" )
                    {
                        SdkLogger.Info("APPLYING SESSION INFO HACK!");

                        request.TenantId = "101010";
                        request.UserId = @"Personal\Me";
                        request.UserIdType = "user";
                        request.EngineSessionId = "5";
                        request.AppId = "someapp.qvf";
                    }
                }
            }
            catch
            {
                SdkLogger.Error("ERROR ATTEMPTING TO APPLY SESSION INFO HACK!!!!");
            }

            var engineCallContext = EngineCallContextFactory.Create(request);

            return HandleGenericCommand(request, engineCallContext);
        }

        private QvxRequest GetStandaloneRequest()
        {
            IxroRa.Qvx.QvxLibrary.Logging.QvxLogger.Debug("GetStandaloneRequest()");
            var request = new QvxRequest();
            request.InitializeStandaloneRequest();
            return request;
        }

        /// <summary>
        /// Resolves and connects a fresh QvxPipeConnection, writes the query result to the target
        /// path, then closes the source, disposes the connection and clears Connection. Connect
        /// failures propagate to the caller. Failures while extracting or writing become a
        /// QVX_EXECUTION_FAILED reply that carries the innermost exception message.
        /// </summary>
        private QvxReply HandleStandalone(QvxRequest request, EngineCallContext engineCallContext)
        {
            string? errorMessage = null;
            bool isErrorResult = false;

            IxroRa.Qvx.QvxLibrary.Logging.QvxLogger.Debug($"HandleStandalone(request: {request.Command}).", engineCallContext);
            var statementToExecute = request.Parameters[0];
            var conString          = request.Parameters[2];
            var targetPath         = request.Parameters[3];

            IxroRa.Qvx.QvxLibrary.Logging.QvxLogger.Debug("HandleStandalone(Statement to execute:" + statementToExecute + ")", engineCallContext);
            // Only a placeholder is logged for the connection string.
            IxroRa.Qvx.QvxLibrary.Logging.QvxLogger.Debug("HandleStandalone(ConnectionString: [redacted])", engineCallContext);
            IxroRa.Qvx.QvxLibrary.Logging.QvxLogger.Debug("HandleStandalone(TargetPath:" + targetPath + ")", engineCallContext);

            try
            {
                // This replaces any connection set by an earlier QVX_CONNECT and clears it again
                // at the end.
                Connection = container.Resolve<QvxPipeConnection>();
                Connection.Connect(conString, request.Options, null);
            }
            catch (Exception)
            {
                Connection = null;
                throw;
            }
            if (Connection != null)
            {
                FileStream? writeStream = null;
                try
                {
                    // FileMode.Create truncates an existing file, so no stale trailing bytes
                    // remain; the auto-test mode also deletes it first.
                    writeStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    // if statementToExecute refers to a predefined SELECT statement or a predefined table in the connection string, a
                    // QvxDataTable object will be returned. If the statement is a non-predefined THAT IS NOT HANDLED AS A EMBEDDED SQL STATEMENT
                    // a NULL object will be returned and the data contained in the passed in object will be used. If the statement is embedded SQL
                    // the data will be fetch below 
                    var resultTable = Connection.ExtractQuery(statementToExecute, Connection.MTables, engineCallContext);

                    // The header is written only for a returned table. A null result is still
                    // passed to WriteTableItemsToStream, which handles the embedded SQL case
                    // described above.
                    if (resultTable != null)
                    {
                        Connection.TransmitTableHeader(resultTable, writeStream);
                    }

                    Connection.WriteTableItemsToStream(resultTable, writeStream, engineCallContext);

                    IxroRa.Qvx.QvxLibrary.Logging.QvxLogger.Info("HandleStandalone() - Done!", engineCallContext);
                }
                catch (Exception e)
                {
                    errorMessage = e.GetBaseException().Message;
                    IxroRa.Qvx.QvxLibrary.Logging.QvxLogger.Error(errorMessage, engineCallContext);
                    isErrorResult = true;
                }
                finally
                {
                    // The stream is flushed and closed even after a failure, before the connection
                    // is torn down below.
                    if (writeStream != null)
                    {
                        writeStream.Flush();
                        writeStream.Close();
                    }
                }

                if (Connection.SourceConnection.IsConnected)
                {
                    Connection.SourceConnection.Close();
                }
                Connection.Dispose();
                Connection = null;
            }
            return new QvxReply(isErrorResult ? QvxResult.QVX_EXECUTION_FAILED : QvxResult.QVX_OK, null, errorMessage);
        }

        /// <summary>
        /// Uses C:\Temp when that folder exists, otherwise the user temp folder. The name is the
        /// prefix, a random file name and the extension, so an empty prefix gives a name such as
        /// xk3j2a1b.qzp.qvx, since random names already contain a dot.
        /// </summary>
        private static string GenerateTempFilePath(string filenamePrefix, string fileExtension = "qvx")
        {
            var tempDirectory = new DirectoryInfo(@"C:\Temp");
            if (!tempDirectory.Exists)
            {
                tempDirectory = new DirectoryInfo(Path.GetTempPath());
            }

            var filePath = Path.Combine(tempDirectory.FullName, $"{filenamePrefix}{Path.GetRandomFileName()}.{fileExtension}");
            return filePath;
        }

        /// <summary>
        /// Decides the mode from the raw arguments and returns them parsed by name. No arguments
        /// means Interactive with an empty dictionary. A "mode" value is parsed ignoring case; if
        /// the parse fails, mode becomes the enum's zero value. A single -? or /? means Help, and
        /// anything else means AppClient. For example, -mode service -connectstring x gives Service
        /// with keys mode and connectstring.
        /// </summary>
        public static ExecutionMode GetExecutionInfo(string[] args, out Dictionary<string, string> argDictionary)
        {
            if (args.Length == 0)
            {
                argDictionary = new Dictionary<string, string>();
                return ExecutionMode.Interactive;
            }

            argDictionary = GetNamedArguments(args);

            ExecutionMode mode = ExecutionMode.AppClient;

            if (argDictionary.ContainsKey("mode"))
            {
                Enum.TryParse(argDictionary["mode"], true, out mode);
            }
            else if (args.Length == 1)
            {
                if (args[0] == "-?" || args[0] == "/?")
                {
                    mode = ExecutionMode.Help;
                }
            }

            return mode;
        }

        /// <summary>
        /// Pairs each token starting with / or - with the token after it, which is taken as the
        /// value even if it starts with a dash. Other tokens, blank tokens, bare prefixes and a
        /// final flag with no value are dropped, and a repeated name keeps the last value. Names
        /// are matched case-sensitively. For example, -a 1 x /b 2 -c gives a=1 and b=2.
        /// </summary>
        private static Dictionary<string, string> GetNamedArguments(string[] args)
        {
            var result = new Dictionary<string, string>();

            for (int i = 0; i < args.Length; i++)
            {
                var name = args[i];

                if (string.IsNullOrWhiteSpace(name))
                    continue;

                if (name.StartsWith("/") || name.StartsWith("-"))
                {
                    string argName = name.Substring(1).Trim();

                    if (string.IsNullOrEmpty(argName))
                        continue;

                    int nextIndex = i + 1;
                    if (nextIndex < args.Length)
                    {
                        result[argName] = args[nextIndex];
                        i = nextIndex;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the second argument as is, or null with fewer than two. The first argument is
        /// not checked.
        /// </summary>
        public static string? GetPipeName(string[] args)
        {
            if (args.Length >= 2)
                return args[1];

            return null;
        }

        /// <summary>
        /// Wraps HandleRequest so no exception reaches the pipe loop. A QvxPleaseSendReplyException
        /// supplies its own reply; any other exception becomes QVX_EXECUTION_FAILED with its
        /// message.
        /// </summary>
        internal QvxReply HandleRequestAndException(QvxRequest request, EngineCallContext engineCallContext)
        {
            QvxReply reply;

            try
            {
                reply = HandleRequest(request, engineCallContext);
            }
            catch (Exception ex)
            {
                SdkLogger.Error("Error handling request.", engineCallContext, ex);

                if (ex is QvxPleaseSendReplyException)
                {
                    reply = ((QvxPleaseSendReplyException)ex).QvxReply;
                }
                else
                {
                    reply = new QvxReply
                    {
                        Result = QvxResult.QVX_EXECUTION_FAILED,
                        OutputValues = null,
                        ErrorMessage = ex.Message
                    };
                }
            }

            return reply;
        }

        /// <summary>
        /// The error callback passed to Connection.Execute. It maps the exception the same way
        /// HandleRequestAndException does, logs it, and stores the reply for QVX_GET_EXECUTE_ERROR
        /// and the zero-row check in GetStreamingErrorMessage.
        /// </summary>
        private void OnError(Exception ex)
        {
            QvxReply reply;

            if (ex is QvxPleaseSendReplyException)
            {
                reply = ((QvxPleaseSendReplyException)ex).QvxReply;
            }
            else
            {
                reply = new QvxReply
                {
                    Result = QvxResult.QVX_EXECUTION_FAILED,
                    OutputValues = null,
                    ErrorMessage = ex.Message
                };
            }

            IxroRa.Qvx.QvxLibrary.Logging.QvxLogger.Error(reply.ErrorMessage);

            this.MExecuteError = reply;
        }

        /// <summary>
        /// Resets both pieces of execute-error state. It is called before each execute and is also
        /// passed to the connection as its clear callback.
        /// </summary>
        private void OnClearExecuteError()
        {
            MExecuteError = null;
            hasStreamingError = false;
        }

        /// <summary>
        /// Reads one packet from commandPipe and wraps it as a request. On I/O, disposed-object or
        /// invalid-operation errors, and on malformed packets, it sends QVX_DISCONNECTED and
        /// returns null, which ends the loops. Any other error is rethrown.
        /// </summary>
        private QvxRequest? GetRequest()
        {
            QvxRequest? request;
            EngineCallContext engineCallContext = EngineCallContext.UnavailableEngineCallContext;
            try
            {
                request = new QvxRequest(commandPipe.ReadPacket(engineCallContext));
                engineCallContext = EngineCallContextFactory.Create(request);
            }
            catch (Exception ex)
            {
                SdkLogger.Error("Error getting request.", engineCallContext, ex);

                if (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    commandPipe.SendReply(QvxResult.QVX_DISCONNECTED, null, ex.Message, engineCallContext);
                    request = null;
                }
                else if (ex is QvxMalformedPacketException)
                {
                    commandPipe.SendReply(QvxResult.QVX_DISCONNECTED, null, "Received malformed packet.", engineCallContext);
                    request = null;
                }
                else
                {
                    throw;
                }
            }

            return request;
        }

        /// <summary>
        /// Uses the registered ILicenseValidator, or FreeLicenseValidator when none is registered.
        /// A status other than Valid produces a QVX_UNEXPECTED_COMMAND reply whose error text is
        /// the first message marked Error.
        /// </summary>
        private bool IsLicenseValid(out QvxReply? qvxLicenseReply)
        {
            var licenseValidator = container.IsRegistered<Garvovex.Connectors.SDK.Common.License.ILicenseValidator>()
                ? container.Resolve<Garvovex.Connectors.SDK.Common.License.ILicenseValidator>()
                : container.Resolve<Garvovex.Connectors.SDK.Common.License.FreeLicenseValidator>();

            var licenseValidationResult = licenseValidator.ValidateLicense();

            if (licenseValidationResult.LicenseStatus != Garvovex.Connectors.SDK.Common.License.LicenseStatus.Valid)
            {
                qvxLicenseReply = new QvxReply(QvxResult.QVX_UNEXPECTED_COMMAND, "License error occured",
                    licenseValidationResult.Messages.FirstOrDefault(x => x.Status == Garvovex.Connectors.SDK.Common.License.LicenseMessageStatus.Error).Message);
                return false;
            }

            qvxLicenseReply = null;
            return true;
        }

        /// <summary>
        /// Checks the license only for CONNECT, EDIT_CONNECT, EDIT_SELECT, EXECUTE and STANDALONE,
        /// so generic, disconnect, terminate and error queries answer without a valid license. It
        /// then dispatches by command. PROGRESS and ABORT get QVX_UNSUPPORTED and unknown commands
        /// get QVX_UNEXPECTED_COMMAND.
        /// </summary>
        internal QvxReply HandleRequest(QvxRequest request, EngineCallContext engineCallContext)
        {
            SdkLogger.Info("Handling " + GetCommandInfo(request) + ".", engineCallContext);

            QvxReply qvxReply;

            if (request.Command == QvxCommand.QVX_CONNECT || request.Command == QvxCommand.QVX_EDIT_CONNECT || request.Command == QvxCommand.QVX_EDIT_SELECT || request.Command == QvxCommand.QVX_EXECUTE || request.Command == QvxCommand.QVX_STANDALONE)
            {
                // The value is replaced by IsLicenseValid through its out parameter.
                qvxReply = new QvxReply();

                if (!IsLicenseValid(out qvxReply))
                {
                    return qvxReply;
                }
            }

            switch (request.Command)
            {
                case QvxCommand.QVX_CONNECT:
                    return HandleConnect(request);
                case QvxCommand.QVX_EXECUTE:
                    return HandleExecuteAndException(request, engineCallContext);
                case QvxCommand.QVX_GET_EXECUTE_ERROR:
                    return HandleGetExecuteError();
                case QvxCommand.QVX_GENERIC_COMMAND:
                    return HandleGenericCommand(request, engineCallContext);
                case QvxCommand.QVX_DISCONNECT:
                    return HandleDisconnect();
                case QvxCommand.QVX_TERMINATE:
                    return HandleTerminate();
                case QvxCommand.QVX_EDIT_CONNECT:
                    return HandleEditConnect(request);
                case QvxCommand.QVX_EDIT_SELECT:
                    return HandleEditSelect(request);
                case QvxCommand.QVX_STANDALONE:
                    return HandleStandalone(request, engineCallContext);
                case QvxCommand.QVX_PROGRESS:
                    return new QvxReply(QvxResult.QVX_UNSUPPORTED, null, "QVX_PROGRESS is not supported.");
                case QvxCommand.QVX_ABORT:
                    return new QvxReply(QvxResult.QVX_UNSUPPORTED, null, "QVX_ABORT is not supported.");
                default:
                    return new QvxReply(QvxResult.QVX_UNEXPECTED_COMMAND, null, request.Command.ToString() + " is not implemented.");
            }
        }

        /// <summary>
        /// Builds the log label for a command. For JsonRequest it includes the method from the
        /// second parameter, for example "QVX_GENERIC_COMMAND (JsonRequest, getDatabases)"; for
        /// other generic commands it includes only the first parameter.
        /// </summary>
        private static string GetCommandInfo(QvxRequest request)
        {
            if (request.Command == QvxCommand.QVX_GENERIC_COMMAND)
            {
                if (request.Parameters == null || request.Parameters.Length == 0)
                {
                    return request.Command.ToString() + " (no parameters)";
                }
                var command = request.Parameters[0];
                if (_stringComparer.Equals(command, "JsonRequest"))
                {
                    var subcommand = request.Parameters[1];
                    return request.Command.ToString() + " (" + command + ", " + subcommand + ")";
                }
                else
                {
                    return request.Command.ToString() + " (" + command + ")";
                }
            }
            else
            {
                return request.Command.ToString();
            }
        }

        /// <summary>
        /// A non-blank connection string in the first parameter is echoed back as QVX_OK without
        /// opening a dialog. Otherwise the edit handler shows the connect dialog with parentWindow
        /// and supplies the result code, string and error.
        /// </summary>
        private QvxReply HandleEditConnect(QvxRequest request)
        {
            var qvxConnectionString = (request.Parameters != null && request.Parameters.Length >= 1) ? request.Parameters[0] : null;

            if (string.IsNullOrWhiteSpace(qvxConnectionString))
            {
                editRequestHandler.HandleEditConnect(parentWindow, out var resultCode, out var connectionString, out var errorMessage);
                return new QvxReply(resultCode, connectionString, errorMessage);
            }
            else
            {
                return new QvxReply(QvxResult.QVX_OK, qvxConnectionString);
            }
        }

        /// <summary>
        /// Needs a non-blank second parameter. Without one it answers QVX_MALFORMED_QUERY; with one
        /// it passes it to the edit handler's select dialog.
        /// </summary>
        private QvxReply HandleEditSelect(QvxRequest request)
        {
            var qvxSelectString = (request.Parameters != null && request.Parameters.Length >= 2) ? request.Parameters[1] : null;

            if (string.IsNullOrWhiteSpace(qvxSelectString))
            {
                return new QvxReply(QvxResult.QVX_MALFORMED_QUERY, null, "Failed to receive connection string.");
            }

            editRequestHandler.HandleEditSelect(parentWindow, qvxSelectString, out var resultCode, out var selectString, out var errorMessage);

            return new QvxReply(resultCode, selectString, errorMessage);
        }

        /// <summary>
        /// Only one connection at a time: a second CONNECT is refused until DISCONNECT or TERMINATE
        /// clears Connection. With no parameters the connect string is null. Connect failures
        /// propagate to HandleRequestAndException.
        /// </summary>
        private QvxReply HandleConnect(QvxRequest request)
        {
            if (Connection != null)
            {
                return new QvxReply(QvxResult.QVX_UNEXPECTED_COMMAND, null, "QVX_CONNECT was unexpected at this time: already connected.");
            }
            else
            {
                string conString = (request.Parameters.Length == 0) ? null : request.Parameters[0];
                Connect(conString, request.Options, request);
                return new QvxReply(QvxResult.QVX_OK);
            }
        }

        private void Connect(string conString, QvxConnectOptions options, QvxRequest request)
        {
            // possible to avoid exception overhead by returning attempted connection object and get errors information from there
            try
            {
                Connection = container.Resolve<QvxPipeConnection>();
                Connection.Connect(conString, options, null);
            }
            catch (Exception)
            {
                // Clears the half-built connection so a later CONNECT is not refused as already
                // connected.
                if (Connection != null)
                {
                    Connection.Dispose();
                    Connection = null;
                }

                throw;
            }
        }

        /// <summary>
        /// Wraps HandleExecute into a reply. On success the first output value is the row count.
        /// Query parse errors become QVX_MALFORMED_QUERY with the message and detail, user
        /// notifications and other exceptions become QVX_EXECUTION_FAILED, and a streaming error is
        /// passed through even with QVX_OK.
        /// </summary>
        private QvxReply HandleExecuteAndException(QvxRequest request, EngineCallContext engineCallContext)
        {
            string? outputValue = null, errorMessage = null;
            var result = QvxResult.QVX_OK;

            // Error state is reset first, so a stored error from an earlier execute cannot be
            // reported for this one.
            OnClearExecuteError();

            try
            {
                var theReply = HandleExecute(request, engineCallContext);
                if (theReply.Result != QvxResult.QVX_OK)
                {
                    result = theReply.Result;
                    errorMessage = theReply.ErrorMessage;
                }
                else
                {
                    // The outputValue is the amount of data rows that will be written after
                    // the metadata definition... an amount of 0 will return a 0 rows QVX
                    outputValue = (theReply.OutputValues != null && theReply.OutputValues.Length > 0) ? theReply.OutputValues[0] : null;

                    if (this.hasStreamingError)
                    {
                        errorMessage = theReply.ErrorMessage;
                    }
                }
            }
            catch (QueryParseException qex)
            {
                result = QvxResult.QVX_MALFORMED_QUERY;
                errorMessage = $"{qex.Message + Environment.NewLine + qex.DetailMessage}";
            }   
            catch (UserNotificationException unex)
            {
                result = QvxResult.QVX_EXECUTION_FAILED;
                errorMessage = $"{unex.Message + " " + unex.DetailMessage}";
            }
            catch (Exception ex)
            {
                result = QvxResult.QVX_EXECUTION_FAILED;
                errorMessage = ex.Message;
            }
            
            SdkLogger.Debug("Executed", engineCallContext);

            return new QvxReply(result, outputValue, errorMessage);
        }

        /// <summary>
        /// Needs a connection and at least a statement and a data pipe name; an optional third
        /// parameter is passed as the resource path. The connection streams the data and returns
        /// the row count, and it gets the OnError and OnClearExecuteError callbacks to record
        /// failures.
        /// </summary>
        private QvxReply HandleExecute(QvxRequest request, EngineCallContext engineCallContext)
        {
            if (Connection == null)
            {
                return new QvxReply(QvxResult.QVX_UNEXPECTED_COMMAND, null, "QVX_EXECUTE was unexpected at this time: not connected.");
            }

            string statement, dataPipe;
            string? resourcePath = null;

            if (request.Parameters != null && request.Parameters.Length >= 2)
            {
                statement = request.Parameters[0];
                dataPipe = request.Parameters[1];
            }
            else
            {
                return new QvxReply(QvxResult.QVX_MALFORMED_QUERY, null, "Failed to receive query and datapipe.");
            }

            if (request.Parameters.Length >= 3)
            {
                resourcePath = request.Parameters[2];
            }

            // TableSize will contain the number of rows in the response; if it is -1 someting went wrong
            var tableSize = Connection.Execute(statement, dataPipe, resourcePath, this.OnError, this.OnClearExecuteError, engineCallContext);

            // A size of -1 gives no output value. Any other size is sent as its decimal text, with
            // an error message only in the zero-row case below.
            return new QvxReply(QvxResult.QVX_OK, tableSize != -1 ? tableSize.ToString() : null, GetStreamingErrorMessage(tableSize));
        }

        /// <summary>
        /// Returns the stored execute error only when the row count is 0, the
        /// EnableStreamExecuteError app setting is "true" in any case, and an error is stored. Then
        /// hasStreamingError is set when that message is non-blank. For example, size 0, setting
        /// "TRUE" and stored message "timeout" give "timeout" and set the flag; size 5 gives null
        /// and clears the flag.
        /// </summary>
        private string? GetStreamingErrorMessage(long size)
        {
            this.hasStreamingError = false;
            if (size != 0)
            {
                /// Only return exception message if the data feed has no rows
                return null;
            }

            string? execValue = ConfigurationManager.AppSettings.Get("EnableStreamExecuteError");
            bool validExecValue = (!string.IsNullOrWhiteSpace(execValue) && execValue.Equals("true", StringComparison.InvariantCultureIgnoreCase) && this.MExecuteError != null);

            if (validExecValue == true && !string.IsNullOrWhiteSpace(this.MExecuteError?.ErrorMessage))
            {
                this.hasStreamingError = true;
            }

            if (validExecValue == false)
            {
                return null;
            }

            return this.MExecuteError?.ErrorMessage;
        }

        /// <summary>
        /// Always answers QVX_OK. A stored execute error is returned as the single output value
        /// rather than as the error message.
        /// </summary>
        private QvxReply HandleGetExecuteError()
        {
            var reply = new QvxReply { Result= QvxResult.QVX_OK, OutputValues = null, ErrorMessage = null };

            if (this.MExecuteError != null)
            {
                reply.OutputValues = new[] { this.MExecuteError.ErrorMessage };
            }

            return reply;
        }

        /// <summary>
        /// Handles the UI query commands from editRequestHandler and the JsonRequest command. For
        /// JsonRequest the parameters are: method in slot 1, connect string in 2, select string in
        /// 3, additional info JSON in 4, and get-data parameters from 5, the first of them a
        /// session id. Other command names get QVX_UNSUPPORTED.
        /// </summary>
        private QvxReply HandleGenericCommand(QvxRequest request, EngineCallContext engineCallContext)
        {
            if (request.Parameters == null || request.Parameters.Length == 0)
            {
                return new QvxReply(QvxResult.QVX_MALFORMED_QUERY, null, "No command specified with QVX_GENERIC_COMMAND.");
            }
            string command = request.Parameters[0];

            SdkLogger.Debug($"{nameof(HandleGenericCommand)} is about to process command={command}", engineCallContext);

            if (_stringComparer.Equals(command, "DisableIxroRaSelectButton"))
            {
                var disableSelect = editRequestHandler.DisableSelectCommand;

                // send back lowercase "true" or "false"
                return new QvxReply(QvxResult.QVX_OK, disableSelect.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture), null);
            }
            else if (_stringComparer.Equals(command, "GetCustomCaption"))
            {
                var caption = editRequestHandler.CustomCommandCaption;

                return new QvxReply(QvxResult.QVX_OK, caption, null);
            }
            else if (_stringComparer.Equals(command, "HaveStarField"))
            {
                var haveStarField = editRequestHandler.HaveStarField;

                return new QvxReply(QvxResult.QVX_OK, haveStarField.ToString(), null);
            }

            else if (_stringComparer.Equals(command, "JsonRequest"))
            {
                String jsonRequestValue = string.Empty;
                String? jsonResultValue = null;
                // The metrics label stays "*" unless the JSON handler recognizes the method, so
                // unknown method names do not each get their own label.
                String commandNameCaptureForMetrics = "*";
                DateTime commandStartTime = DateTime.Now;
                bool isError = false;
                bool isSuccess = false;

                try
                {
                    jsonRequestValue = request.Parameters[1];

                    if (jsonRequestHandler.GetCommand(jsonRequestValue) != null)
                    {
                        commandNameCaptureForMetrics = jsonRequestValue;
                    }

                    int activeMetricsBefore = -1;

                    if (this.connectorMetrics != null)
                    {
                        this.connectorMetrics.ActiveCommandRequests++;
                        activeMetricsBefore = (int)this.connectorMetrics.ActiveCommandRequests.Value();

                        this.connectorMetrics.CommandRequestCount.WithLabels(commandNameCaptureForMetrics).Inc();
                    }

                    // Progress lookup uses parameter 5 as the execute id and serializes the stored
                    // ExecuteInfo. Success is reported only when that info's result is Success.
                    if (jsonRequestValue == "GetExecuteProgress")
                    {
                        var executeId = (request.Parameters.Length > 5) ? request.Parameters[5] : null;

                        var executeInfo = executeInfoMap.ContainsKey(executeId) ? executeInfoMap[executeId] : new ExecuteInfo();
                        isSuccess = (executeInfo.Result == ExecuteResult.Success);

                        jsonResultValue = JsonUtils.ToJson(executeInfo);
                    }
                    else
                    {
                        var dirtyConString = request.Parameters[2];
                        // Removes the CUSTOM CONNECT TO prefix and every double quote, then trims.
                        // For example, CUSTOM CONNECT TO "provider=x;" becomes provider=x;.
                        var conString = dirtyConString.Replace("CUSTOM CONNECT TO", "")
                                                      .Replace(@"""", "")
                                                      .Trim();

                        var selectString = (!string.IsNullOrWhiteSpace(request.Parameters[3]))
                            ? request.Parameters[3]
                            : null;

                        var additionalInfoJson = (!string.IsNullOrWhiteSpace(request.Parameters[4]))
                            ? request.Parameters[4]
                            : null;

                        var getDataParameters = request.Parameters.Skip(5).ToArray();
                        if (String.IsNullOrEmpty(engineCallContext.DataSourceId))
                        {
                            engineCallContext.DataSourceId = GetDataSourceId(conString);
                        }

                        // Only the first get-data parameter is treated as the session id.
                        var receivedSessionId = (getDataParameters.Length > 0) ? getDataParameters[0] : null; /// used on a get data command

                        // An empty or all-zero session id is replaced by a newly created one. Any
                        // other id must pass SessionIdHelper.Validate, which runs inside the try,
                        // so a failure becomes an execution-failed reply.
                        if (String.IsNullOrEmpty(receivedSessionId) || receivedSessionId == "00000000-0000-0000-0000-000000000000")
                        {
                            receivedSessionId = SessionIdHelper.Create();
                        }
                        else
                        {
                            SessionIdHelper.Validate(receivedSessionId);
                        }

                        engineCallContext.ClientSessionId = receivedSessionId;

                        SdkLogger.Info("command-start", engineCallContext, new Dictionary<string, string> { { "Command", command}, { "Method", jsonRequestValue }, { "ActiveCommands", activeMetricsBefore.ToString() } });

                        var responseObject = this.jsonRequestHandler.HandleJsonRequest(jsonRequestValue, conString, selectString, additionalInfoJson, getDataParameters, engineCallContext);
                        jsonResultValue = JsonUtils.ToJson(responseObject);
                        isError = responseObject.InternalError;
                        isSuccess = responseObject.Success;
                    }
                }
                catch (Exception ex)
                {
                    isError = true;

                    // Any failure returns QVX_EXECUTION_FAILED with the full exception text. The
                    // finally block still records the timing, error count and active-count
                    // decrement.
                    return new QvxReply(QvxResult.QVX_EXECUTION_FAILED, null, ex.ToString());
                }
                finally
                {
                    // Runs on every path, so the active counter incremented above is always
                    // decremented. An error counts as an error, and a result that is neither error
                    // nor success counts as invalid.
                    System.TimeSpan elapsedTime = new TimeSpan(DateTime.Now.Ticks - commandStartTime.Ticks);

                    int activeMetricsAfter = -1;
                    if (this.connectorMetrics != null)
                    {
                        this.connectorMetrics.CommandRequestSeconds.WithLabels(commandNameCaptureForMetrics).Inc(elapsedTime.TotalSeconds);
                        this.connectorMetrics.CommandRequestQuantileSeconds.WithLabels(commandNameCaptureForMetrics).Observe(elapsedTime.TotalSeconds);
                        this.connectorMetrics.CommandRequestSecondsBucket.WithLabels(commandNameCaptureForMetrics).Observe(elapsedTime.TotalSeconds);
                        if (isError)
                        {
                            this.connectorMetrics.CommandRequestErrorCount.WithLabels(commandNameCaptureForMetrics).Inc();
                        }
                        else if (!isSuccess)
                        {
                            this.connectorMetrics.CommandRequestInvalidCount.WithLabels(commandNameCaptureForMetrics).Inc();
                        }

                        activeMetricsAfter = (int)this.connectorMetrics.ActiveCommandRequests.Value();

                        this.connectorMetrics.ActiveCommandRequests--;
                    }

                    SdkLogger.Info("command-end", engineCallContext, new Dictionary<string, string> { { "Command", command }, { "Method", commandNameCaptureForMetrics }, { "ActiveCommands", activeMetricsAfter.ToString() }, { "Success", isSuccess.ToString() }, { "InternalError", isError.ToString() }, { "ElapsedTime", elapsedTime.TotalMilliseconds.ToString() }});
                }

                // A non-empty JSON result is returned as the output value. An empty one is
                // reported as an unsupported method.
                if (jsonResultValue.Length > 0)
                {
                    return new QvxReply(QvxResult.QVX_OK, jsonResultValue, null);
                }
                else
                {
                    String message = String.Format("JSON method \'{0}\' not supported", jsonRequestValue);

                    return new QvxReply(QvxResult.QVX_UNSUPPORTED, null, message);
                }
            }
            else
            {
                string message = String.Format("Generic command \'{0}\' not supported", command);
                return new QvxReply(QvxResult.QVX_UNSUPPORTED, null, message);
            }
        }
               
        /// <summary>
        /// Replies QVX_OK whether or not a connection existed.
        /// </summary>
        private QvxReply HandleDisconnect()
        {            
            CloseConnection();

            return new QvxReply(QvxResult.QVX_OK, null, null);
        }

        private QvxReply HandleTerminate()
        {
            // Source reading is aborted before disposal so a read in progress stops before the
            // connection is torn down.
            if (Connection != null)
            {
                Connection.AbortSourceReading();
            }

            CloseConnection();

            return new QvxReply(QvxResult.QVX_OK, null, null);
        }

        /// <summary>
        /// Disposes and clears the connection so a later QVX_CONNECT is accepted again.
        /// </summary>
        private void CloseConnection()
        {
            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

        /// <summary>
        /// Reads the total, error and invalid counts recorded for one JSON method label by
        /// HandleGenericCommand. The label is the method name, or "*" for methods the handler does
        /// not recognize.
        /// </summary>
        public ServerMetrics GetCommandMetrics(string commandName)
        {
            ServerMetrics metrics = new ServerMetrics();

            metrics.CommandCount = (int)this.connectorMetrics.CommandRequestCount.WithLabels(commandName).Value();
            metrics.CommandErrorCount = (int)this.connectorMetrics.CommandRequestErrorCount.WithLabels(commandName).Value();
            metrics.CommandInvalidCount = (int)this.connectorMetrics.CommandRequestInvalidCount.WithLabels(commandName).Value();

            return metrics;
        }


        /// <summary>
        /// Used only as the QvxServer argument when creating the command pipe. Both factory
        /// overrides throw NotImplementedException.
        /// </summary>
        class DummyServer : QvxServer
        {
            public override string CreateConnectionString()
            {
                throw new NotImplementedException();
            }

            public override QvxConnection CreateConnection() =>
                throw new NotImplementedException();
        }
    }
}
