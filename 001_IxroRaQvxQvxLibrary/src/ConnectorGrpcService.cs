namespace IxroRa.Qvx.QvxLibrary
{
    using Grpc.Core;
    using Garvovex.Proto;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using IxroRa.Qvx.QvxLibrary.Logging;

    /// <summary>
    /// gRPC connector endpoint: reports connector metadata, streams reload data through sessions
    /// tracked by the request management service, and runs XML generic commands.
    /// </summary>
    public class ConnectorGrpcService : Garvovex.Proto.Connector.ConnectorBase
    {
        private readonly Func<string, string> getDataSourceId;
        private readonly Func<string, DataRequest, ServerCallContext, GrpcConfigInfo, CancellationToken, GetDataTask> getDataTaskFactory;
        private readonly Func<QvxRequest, QvxReply> genericCommandHandler;
        private readonly GrpcConfigInfo grpcConfigInfo;
        private readonly RequestManagementService requestManagementService;

        /// <summary>
        /// All collaborators are injected; the data task factory and data source id resolver decide
        /// what a reload actually reads.
        /// </summary>
        public ConnectorGrpcService(
            Func<QvxRequest, QvxReply> genericCommandHandler,
            GrpcConfigInfo grpcConfigInfo,
            Func<string, string> getDataSourceId,
            Func<string, DataRequest, ServerCallContext, GrpcConfigInfo, CancellationToken, GetDataTask> getDataTaskFactory,
            RequestManagementService requestManagementService)
        {
            this.getDataSourceId = getDataSourceId;
            this.getDataTaskFactory = getDataTaskFactory;
            this.genericCommandHandler = genericCommandHandler;
            this.grpcConfigInfo = grpcConfigInfo;
            this.requestManagementService = requestManagementService;
        }

        public override async Task<MetaInfo> GetMetaInfo(MetaInfoRequest request, ServerCallContext context)
        {
            // Falls back to "unknown" and "0" if the entry assembly cannot be read, so metadata
            // requests do not fail.
            this.GetConnectorInfo(out string name, out string version);
            var response = await Task.FromResult(new MetaInfo { Name = name, Version = version, Developer = "Garvovex" });
            return response;
        }

        /// <summary>
        /// Streams reload rows to the caller. Every failure leaves as an RpcException, and a
        /// session that was obtained is always released or destroyed in the finally block.
        /// </summary>
        public override async Task GetData(DataRequest request, IServerStreamWriter<DataChunk> responseStream, ServerCallContext context)
        {
            ExecuteInfo executeInfo = null;
            GetDataSession getDataSession = null;
            bool hasException = false;

            EngineCallContext engineCallContext = GrpcServiceUtils.GetEngineCallContext(request, context);
            string dataSourceId = this.getDataSourceId(request.Connection.ConnectionString);
            QvxLogger.Debug("In GetData", engineCallContext, AdditionalInfoHelper.GetReloadInfo(dataSourceId, ExecuteState.NotStarted));

            // Evaluate At Capacity
            // If AtCapacity for all long lived requests, then no new requests of any kind can be handled, so attempt to reject
            if (this.requestManagementService.AtCapacity)
            {
                // If AtAdditionalReloadCapacity then only new reloads requests can be rejected and existing reload additional requests can be handled
                if (this.requestManagementService.AtAdditionalReloadCapacity)
                {
                    // Passes false for newSession because this rejection happens before any
                    // existing session is looked up.
                    this.ThrowGetDataRejection(engineCallContext, dataSourceId, false);
                }

                // Conditionally check for an existing session that has the matching credentials in which case we can continue handling the request
                getDataSession = this.requestManagementService.GetExistingSession(engineCallContext, request);

                // Reject if we are unable to find a session
                if (getDataSession == null)
                {
                    // Passes true for newSession because no session with matching credentials
                    // exists, so the request would need a new one.
                    this.ThrowGetDataRejection(engineCallContext, dataSourceId, true);
                }
            }

            // The rejection throws above happen outside this try, so a rejected request never
            // registers, unregisters or releases a session.
            try
            {
                // Get or create a Session context for resource usage
                // This will be a new session for new reloads
                // This can be an existing session if we are at additional reload capacity and the reload additional request is from an existing session
                if(getDataSession == null)
                {
                    // Skipped when an existing session was already found under capacity, so that
                    // session is reused instead of a second one being added.
                    getDataSession = this.requestManagementService.GetOrAddSession(engineCallContext, request);
                }

                // Track new long lived requests
                this.requestManagementService.RegisterRequest(LongLivedRequestType.GetData);

                // create log entry
                QvxLogger.Info("reload-start", engineCallContext, AdditionalInfoHelper.GetReloadInfo(dataSourceId, ExecuteState.NotStarted));

                // The call's own cancellation token is passed in, so a client disconnect can stop
                // the task.
                GetDataTask task = this.getDataTaskFactory(dataSourceId, request, context, this.grpcConfigInfo, context.CancellationToken);

                if (task == null)
                {
                    // Thrown inside the try so the generic catch turns it into a NotStarted error
                    // and the session is destroyed.
                    throw new NullReferenceException("The GetDataTask creation returned null");
                }

                executeInfo = await getDataSession.ExecuteGetData(
                    task,
                    context,
                    request,
                    engineCallContext,
                    async (fieldInfos, writeDataInfo) =>
                    {
                        DataChunkWriter dataChunkWriter = new DataChunkWriter(fieldInfos, grpcConfigInfo, engineCallContext);
                        var dataChunkWriterWriteRowInfoTask = await dataChunkWriter.WriteRows(
                            responseStream,
                            writeDataInfo.RowCollection,
                            writeDataInfo.Token);

                        return dataChunkWriterWriteRowInfoTask;
                    });
            }
            catch (GetDataException getDataException)
            {
                // Marks the session for destruction instead of release in the finally block.
                hasException = true;
                executeInfo = getDataException.ExecuteInfo;
                // Rethrows as an RpcException with the state reached before failure, so the caller
                // sees how far the reload progressed.
                this.ThrowGetDataError(getDataException.ExecuteInfo.State, engineCallContext, dataSourceId, getDataException);
            }
            catch (Exception exception)
            {
                hasException = true;
                // Errors outside the data task itself are reported as NotStarted, even if they
                // occur after registration.
                executeInfo = new ExecuteInfo
                {
                    State = ExecuteState.NotStarted,
                    Error = exception.GetBaseException().Message,
                    Exception = exception
                };
                this.ThrowGetDataError(ExecuteState.NotStarted, engineCallContext, dataSourceId, exception);
            }
            finally
            {
                try
                {
                    // A session can be null here only if GetOrAddSession itself threw; then
                    // nothing was registered, so nothing is unregistered.
                    if (getDataSession != null)
                    {
                        // Ensure that execute describes the end result
                        executeInfo = executeInfo ?? new ExecuteInfo { State = ExecuteState.NotStarted };

                        // All done - log execute info
                        QvxLogger.Info("reload-end", engineCallContext, AdditionalInfoHelper.GetReloadSummaryInfo(this.requestManagementService.ActiveReloadCount, executeInfo));

                        // Untrack reload requests
                        this.requestManagementService.UnregisterRequest(LongLivedRequestType.GetData, executeInfo);

                        // A session that saw an exception is destroyed rather than returned for
                        // reuse.
                        if (hasException)
                        {
                            // Destroy the session
                            this.requestManagementService.DestroySession(getDataSession);
                        }
                        else
                        {
                            // Release the session
                            this.requestManagementService.ReleaseSession(getDataSession);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Don't propagate this as reloader cannot detect and adjust correctly
                    // QVX uses exception propagation to detect if the connector crashed or not:
                    // "If the connector was killed during a ExtractData call, it assumes that an error has happened."
                    // The reloader itself treats an exception at this point as an error even if the ExecuteInfo indicates success (or partial success).
                    // A behavior change would require coordinated changes to both connectors and the connector sdk
                    QvxLogger.Error(
                        $"Error in {nameof(this.GetData)} during cleanup. Client can treat this as success.",
                        engineCallContext,
                        exception);
                }
            }
        }

        /// <summary>
        /// Parses the command as XML, runs the handler, and returns either the first output value
        /// (JSON mode) or the reply serialised as XML.
        /// </summary>
        public override async Task<GenericCommandResponse> ExecuteGenericCommand(RawGenericCommand request, ServerCallContext context)
        {
            var xmlDocument = new XmlDocument();
            // Disables external entity and DTD resolution while parsing command XML supplied by
            // the caller.
            xmlDocument.XmlResolver = null;
            string result = null;
            try
            {
                xmlDocument.LoadXml(request.Command);
                var qvxRequest = new QvxRequest(xmlDocument);
                var qvxReply = this.genericCommandHandler(qvxRequest);

                if (request.AsJson)
                {
                    // JSON mode assumes the handler put the JSON text in the first output value;
                    // an empty list throws and falls into the error reply below.
                    result = qvxReply.OutputValues[0];
                }
                else
                {
                    using (var stringWriter = new StringWriter())
                    {
                        using (var xmlTextWriter = new XmlTextWriter(stringWriter))
                        {
                            qvxReply.GenerateXML(xmlTextWriter);
                        }

                        result = stringWriter.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                string exceptionDetails = exception.GetBaseException().Message;

                // Depending on whether it was called using the QIX Engine API or Garvovex Script, the caller will expect there to
                // be <success> and <message> element in the XML content. Otherwise it will interpret this as a fatal error.
                result = "{ success: false, message: \"Unknown error\", detailMessage: \"" + exceptionDetails + "\" }";

                QvxLogger.Error("Error executing command", exception);
            }

            var reply = await Task.FromResult(new GenericCommandResponse { Data = result });
            return reply;
        }

        /// <summary>
        /// Always throws. Logs full details with the execute state and data source id, then raises
        /// an Internal status carrying the base exception message.
        /// </summary>
        private void ThrowGetDataError(ExecuteState executeState, EngineCallContext engineCallContext, string dataSourceId, Exception exception)
        {
            string exceptionDetails = exception.GetBaseException().Message;
            string errorMessage = $"Error loading data - state: {executeState} - {exceptionDetails}";

            var exceptionDetailsGrpc = new Dictionary<string, string>();
            var statusGrpc = new Status(StatusCode.Internal, exceptionDetails);
            exceptionDetailsGrpc.Add("ExecuteState", executeState.ToString());
            exceptionDetailsGrpc.Add("gRPC StatusCode", statusGrpc.StatusCode.ToString());
            exceptionDetailsGrpc.Add("DataSourceId", dataSourceId);

            // Detailed error for diag log
            QvxLogger.Error("reload-error exception details:", engineCallContext, exception, exceptionDetailsGrpc);

            // Error to caller
            throw new RpcException(statusGrpc, errorMessage);
        }

        /// <summary>
        /// Always throws ResourceExhausted so the caller can tell a capacity rejection apart from a
        /// load error.
        /// </summary>
        private void ThrowGetDataRejection(EngineCallContext engineCallContext, string dataSourceId, bool newSession)
        {
            string errorMessage = $"GetData rejected. The connector has already reached the max number of active reloads: {this.grpcConfigInfo.MaxActiveReloads}";

            var statusGrpc = new Status(StatusCode.ResourceExhausted, errorMessage);
            var exceptionDetailsGrpc = new Dictionary<string, string>();
            exceptionDetailsGrpc.Add("ExecuteState", ExecuteState.NotStarted.ToString());
            exceptionDetailsGrpc.Add("gRPC StatusCode", statusGrpc.StatusCode.ToString());
            exceptionDetailsGrpc.Add("DataSourceId", dataSourceId);
            exceptionDetailsGrpc.Add("NewSession", newSession.ToString());

            RpcException rpcException = new RpcException(statusGrpc, errorMessage);
            QvxLogger.Error("reload-rejected:", engineCallContext, rpcException, exceptionDetailsGrpc);
            throw rpcException;
        }

        private void GetConnectorInfo(out string name, out string version)
        {
            name = "unknown";
            version = "0";

            try
            {
                var assemblyName = Assembly.GetEntryAssembly().GetName();
                name = assemblyName.Name;
                version = assemblyName.Version.ToString();
            }
            catch
            {
            }
        }
    }
}
