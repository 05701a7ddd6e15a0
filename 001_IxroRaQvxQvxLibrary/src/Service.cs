using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using Garvovex.Proto;
using IxroRa.Qvx.QvxLibrary.Logging;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    ///  State information for an executing GetData request
    /// </summary>
    public class GetDataSession
    {
        private EngineCallContext _currentEngineContext;
        private ServerCallContext _currentServerCallContext;
        private DataRequest _currentDataRequest;
        private QvxConnection _currentConnection;
        private Action<QvxConnection> _releaseConnectionHandler;
        private GetDataTask _currentDataTask;
        private List<FieldInfo> _fieldInfos;
        private bool _headersSent;

        public GetDataSession(string sessionKey, DataRequest dataRequest, EngineCallContext callContext, bool reusable)
        {
            _currentEngineContext = callContext;
            _currentDataRequest = dataRequest;
            this.SessionKey = sessionKey;
            this.Reusable = reusable;

            this.CreatedAt = DateTime.UtcNow;
            this.LastUsed = this.CreatedAt;

            QvxLogger.Info("reload-session-create", callContext);
        }

        /// <summary>
        /// Key used for binding GetData Requests to QvxConnection objects
        /// </summary>
        public string SessionKey { get; private set; }

        /// <summary>
        /// ReloadId assigned to the engine call for set of requests, used to control concurrency
        /// </summary>
        public string ReloadId
        {
            get { return _currentEngineContext?.ReloadId; }
        }

        public string AppId
        {
            get { return _currentEngineContext?.AppId; }
        }

        public EngineCallContext LastEngineContext
        {
            get
            {
                return _currentEngineContext ?? EngineCallContext.UnavailableEngineCallContext;
            }
        }

        /// <summary>
        /// Flag indicating that this session is currently servicing a GetData request
        /// </summary>
        public bool InUse { get; private set; }

        /// <summary>
        /// Flag indicating that the session is no longer valid, because it encouintered an error or timed out
        /// </summary>
        public bool Invalid { get; set; }

        /// <summary>
        /// Flag indicating that this session has been destroyed and any resources freed.
        /// </summary>
        public bool Destroyed { get; private set; }

        /// <summary>
        /// Time the session was first created
        /// </summary>
        public DateTime CreatedAt { get; private set; }

        /// <summary>
        /// Flag indicating whether a session can service multiple GetData requests.  Normally a session
        /// cannot be reused;. Once a session is complete it should be destroyed.
        /// </summary>
        public bool Reusable { get; private set; }

        /// <summary>
        /// Time the session was last used
        /// </summary>
        public DateTime LastUsed { get; private set; }

        /// <summary>
        /// The underlying QvxConnection object used by this session
        /// </summary>
        public QvxConnection QvxConnection
        {
            get { return _currentConnection; }
        }

        /// <summary>
        /// Cleans up any resources held by this session
        /// </summary>
        public void Destroy()
        {
            QvxLogger.Info("reload-session-destroy", LastEngineContext);

            if (_currentConnection != null)
                this._releaseConnectionHandler(_currentConnection);

            _currentConnection = null;
            Destroyed = true;
            Invalid = true;
        }

        /// <summary>
        /// Marks the session to indicate that it is carrying out the GetData request.
        /// </summary>
        public void MakeBusy()
        {
            if (!Invalid && !Destroyed)
            {
                InUse = true;
                LastUsed = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Marks a session as free and available for reuse (if possible) once the GetData
        /// operation completes.
        /// </summary>
        public void MakeFree()
        {
            if (InUse)
            {
                InUse = false;
                LastUsed = DateTime.UtcNow;

                if (_currentConnection != null)
                {
                    _currentConnection.Reset();
                }
            }
        }

        /// <summary>
        /// Executes a GetData request using the supplied GetDataTask data and writes the
        /// rows using the supplied dataWriter delegate.
        /// </summary>
        public async Task<ExecuteInfo> ExecuteGetData(GetDataTask dataTask, ServerCallContext callContext, DataRequest dataRequest,
            EngineCallContext engineCallContext,
            Func<List<FieldInfo>, WriteDataInfo, Task<WriteRowInfo>> dataWriter)
        {
            if (dataTask == null)
                throw new NullReferenceException("dataTask cannot be null");

            // A request may only run in the session whose reload id matches, so one reload cannot
            // drive another reload's connection.
            if (engineCallContext.ReloadId != this.ReloadId)
                throw new Exception("Invalid reload id");

            // User and tenant are checked against the context captured when the session was
            // created, not against the previous request, because that context is replaced a few
            // lines below.
            if (engineCallContext.UserId != this._currentEngineContext.UserId || engineCallContext.TenantId != this._currentEngineContext.TenantId)
                throw new Exception("Invalid User");

            // The ExecuteInfo reference is captured before the try because the finally block
            // clears _currentDataTask; the same object is returned after the task is disposed.
            ExecuteInfo reloadInfo = dataTask.ExecuteInfo;

            _currentDataTask = dataTask;
            _currentServerCallContext = callContext;
            _currentEngineContext = engineCallContext;
            _currentDataRequest = dataRequest;

            _currentDataTask.ExecuteInfo.StartTime = DateTime.UtcNow;
            _currentDataTask.ExecuteInfo.Result = ExecuteResult.Incomplete;
            _currentDataTask.ExecuteInfo.State = ExecuteState.IntializeConnection;
            _currentDataTask.ExecuteInfo.ConnectionString = dataRequest.Connection.ConnectionString;
            _currentDataTask.ExecuteInfo.SelectStatement = dataRequest.Parameters.Statement;

            try
            {
                // Create the connection.  Attempt to reuse an existing session
                // if possible.
                string connectionString = BuildConnectionString();

                // A reusable session keeps its connection across requests, so GetConnection runs
                // only for the first request and the release handler comes from that first task's
                // executor.
                if (_currentConnection == null)
				{
                    QvxLogger.Debug("Creating new connection", engineCallContext);
                    _currentConnection = _currentDataTask.ConnectorQvxExecute.GetConnection(connectionString);
                    _releaseConnectionHandler = _currentDataTask.ConnectorQvxExecute.ReleaseConnection;
                }
				else
				{
                    QvxLogger.Debug("Reusing existing connection", engineCallContext);
                }

                // The connection is given the latest call and execute context on every request, so
                // a reused connection logs and reports against the current request rather than the
                // one that created it.
                _currentConnection.CallContext = _currentEngineContext;
                _currentConnection.ExecuteInfo = _currentDataTask.ExecuteInfo;

                if (dataRequest.SessionInfo.User != null) {
                    // NOTE: In some cloud scenarios we will receive a dump of all the request headers as the session user
                    // so need to be cautious of logging session user info.
                    QvxLogger.Info("request.SessionInfo.User is set", _currentConnection.CallContext);
                }

                // Field infos are cleared so that headers from a previous request on a reused
                // session cannot satisfy the null check in SendData.
                _fieldInfos = null;
                // This first attempt asks for metadata from the statement alone; if it yields no
                // fields, headers are sent later once the worker has read them.
                _headersSent = await GetAndSendTableHeaders(true);

                if (_currentConnection.Exception != null)
                {
                    QvxLogger.Error(
                        "connection object has exception before StartGetData: " + _currentDataTask.ExecuteInfo.Error,
                        engineCallContext,
                        _currentConnection.Exception,
                        AdditionalInfoHelper.GetReloadInfo(_currentDataTask.ExecuteInfo));
                }

                // SendData runs only after the connection is set up and headers may have been
                // sent, because response headers must be written before any rows.
                await SendData(dataWriter);
            }
            catch (Exception e)
            {
                QvxLogger.Error("Error in GetDataSession::ExecuteGetData", e);
                _currentDataTask.ExecuteInfo.Exception = e;
                _currentDataTask.ExecuteInfo.Result = ExecuteResult.Error;
                var errorMessage = e.GetBaseException().Message;
                // The base exception message is surfaced to the caller while the full exception
                // and the Error result stay in ExecuteInfo.
                throw new GetDataException(this._currentDataTask.ExecuteInfo, errorMessage, e);
            }
            finally
            {
                // The task is disposed on success and failure alike, and then cleared so the
                // session holds no reference to it.
                _currentDataTask.Dispose();
                _currentDataTask = null;
            }

            return reloadInfo;
        }

        private async Task SendData(Func<List<FieldInfo>, WriteDataInfo, Task<WriteRowInfo>> dataWriter)
        {
            // notify the QVX connector that we're ready to start writing data, 
            // get back the WriteDataInfo to check for exceptions thrown in the 
            // QVX 'worker' thread.
            
            long maxRows = _currentDataRequest.Parameters.FirstRowsOnly != null
                           && _currentDataRequest.Parameters.FirstRowsOnly.HasValue
                ? _currentDataRequest.Parameters.FirstRowsOnly.Value
                : -1;

            // StartGetData starts the connector's worker, which may be the source of the headers
            // the next step waits for.
            WriteDataInfo getDataArgs = _currentDataTask.ConnectorQvxExecute.StartGetData(_currentConnection,
                        _currentDataTask.SourceDataRows, 
                        new GetDataOptions()
                        {
                            RowLimit = maxRows
                        });

            // determine the table headers to return to the Garvovex Engine.  If they weren't
            // already returned (via qvx connection GetTableMetaData), perform a blocking
            // wait until they're come in via the SelectStatement
            if (_headersSent == false)
                await GetAndSendTableHeaders(false);

            // rethrow any unhandled exceptions occurring during fetching of table headers
            if (_currentConnection.Exception != null)
            {
                _currentDataTask.ExecuteInfo.Error = _currentConnection.Exception.GetBaseException().Message;
                _currentDataTask.ExecuteInfo.Exception = _currentConnection.Exception;
                _currentDataTask.Exception = _currentConnection.Exception;
                QvxLogger.Error(
                    "connection object has exception: " + _currentDataTask.ExecuteInfo.Error,
                    _currentEngineContext,
                    _currentConnection.Exception,
                    AdditionalInfoHelper.GetReloadInfo(_currentDataTask.ExecuteInfo));
                throw _currentConnection.Exception;
            }

            // If we are unable to retrieve headers from the qvc connection, DataSet, or first
            // record retrieval - this is a fatal error
            if (_fieldInfos == null)
            {
                _currentDataTask.ExecuteInfo.Error = "unable to retrieve headers for table";
                var argChkEx = new ApplicationException(_currentDataTask.ExecuteInfo.Error);
                _currentConnection.ExecuteInfo.Exception = argChkEx;
                throw argChkEx;
            }

            // From here on the headers have been sent and _fieldInfos is not null.
            _currentDataTask.ExecuteInfo.State = ExecuteState.GettingRows;

            // iterate over the source data and write row data to the response stream,
            // the 'dataWriter' callback is used to then write it to the response stream
            WriteRowInfo writeRowInfo = await dataWriter(_fieldInfos, getDataArgs);

            // EndGetData is signalled after the writer returns, and the completion event is then
            // waited on so the worker has finished before its exception is checked.
            _currentDataTask.ConnectorQvxExecute.EndGetData();

            getDataArgs.GetDataCompleteEvent.Wait();

            // After a cancellation any connection or task exception is ignored and the result is
            // reported as Cancelled.
            if (!writeRowInfo.Cancelled && _currentConnection.Exception != null)
            {
                _currentDataTask.ExecuteInfo.Error = _currentConnection.Exception.GetBaseException().Message;
                _currentDataTask.Exception = _currentConnection.Exception;
                throw _currentConnection.Exception;
            }

            // Byte and row counts are recorded before the task exception is thrown, so a failed
            // load still reports how far it got.
            _currentDataTask.ExecuteInfo.Progress.BytesRead = writeRowInfo.BytesLoaded;
            _currentDataTask.ExecuteInfo.Progress.RowsRead = writeRowInfo.TotalRows;
            _currentDataTask.ExecuteInfo.State = ExecuteState.RowsSent;

            if (!writeRowInfo.Cancelled && _currentDataTask.Exception != null)
                throw _currentDataTask.Exception;

            _currentDataTask.ExecuteInfo.State = ExecuteState.Complete;
            _currentDataTask.ExecuteInfo.Result = writeRowInfo.Cancelled ? ExecuteResult.Cancelled : ExecuteResult.Success;
            _currentDataTask.ExecuteInfo.EndTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns true only when headers were written to the response; metadata with no fields is
        /// accepted when not using the statement, but not when using it.
        /// </summary>
        private async Task<bool> GetAndSendTableHeaders(bool useStatement)
        {
            _currentDataTask.ExecuteInfo.State = ExecuteState.GettingTableHeaders;
            
            QvxLogger.Debug($"GetAndSendTableHeaders {useStatement}");
            bool tableHeadersSent = false;

            QvxDataTable metaData;
            if (useStatement)
            {
                metaData = this._currentDataTask.ConnectorQvxExecute.GetTableMetadata(_currentConnection, _currentDataRequest.Parameters.Statement);
            }
            else
            {
                if (_currentConnection.TableHeadersReadyEvent != null)
                    _currentConnection.TableHeadersReadyEvent.Wait();

                metaData = this._currentDataTask.ConnectorQvxExecute.GetTableMetadata(_currentConnection);
            }
            
            if (metaData != null)
            {
                // With the statement, empty metadata means the fields are not known yet, so
                // nothing is sent and the caller tries again after data starts.
                if (!useStatement || (metaData.Fields != null && metaData.Fields.Length > 0))
                {
                    QvxLogger.Info($"Retrieved headers from metadata, using statement {useStatement}",
                        _currentEngineContext, 
                        AdditionalInfoHelper.GetReloadInfo(_currentDataTask.ExecuteInfo));
                    _fieldInfos = await this.SendHeaders(metaData);
                    tableHeadersSent = true;
                }
            }
                
            return tableHeadersSent;
        }
        
        private async Task<List<FieldInfo>> SendHeaders(QvxDataTable qvxDataTable)
        {
            _currentDataTask.ExecuteInfo.State = ExecuteState.SendingTableHeaders;
            var fieldInfos = this.GetFieldMetadata(qvxDataTable);
            var columnCount = await SendHeaderData(fieldInfos, qvxDataTable.TableName);
            _currentDataTask.ExecuteInfo.ColumnCount = columnCount;
            QvxLogger.Info($"Headers sent - name: {qvxDataTable.TableName}, column count: {columnCount}",
                _currentEngineContext, 
                AdditionalInfoHelper.GetReloadInfo(_currentDataTask.ExecuteInfo));
            _currentDataTask.ExecuteInfo.State = ExecuteState.TableHeadersSent;
            return fieldInfos;
        }

        private async Task<int> SendHeaderData(IEnumerable<FieldInfo> fieldInfos, string tableName)
        {
            var data = new GetDataResponse();
            data.TableName = tableName;
            data.FieldInfo.AddRange(fieldInfos);
            
            var metadata = new Metadata();
            // Headers travel as a binary metadata entry holding a serialized GetDataResponse; the
            // "-bin" suffix tells gRPC to treat the value as bytes.
            metadata.Add("x-garvovex-getdata-bin", data.ToByteArray());
            await this._currentServerCallContext.WriteResponseHeadersAsync(metadata);
            return data.FieldInfo.Count;
        }

        private List<FieldInfo> GetFieldMetadata(QvxDataTable qvxDataTable)
        {
            var fieldInfos = new List<FieldInfo>();

            // send the column metadata back to the engine
            foreach (var field in qvxDataTable.Fields)
            {

                Garvovex.Proto.SemanticType semanticType;
                // The grpc field type and semantic type come from the QVX type together with the
                // format type and decimal count.
                var fieldType = QvxUtil.GetGrpcFieldType(field.Type, field.FieldFormat.Type,field.FieldFormat.nDec, out semanticType);

                fieldInfos.Add(new FieldInfo
                {
                    Name = field.FieldName,
                    FieldAttributes = new FieldAttributes()
                    {
                        Type = fieldType
                    },
                    SemanticType = semanticType
                });
            }

            return fieldInfos;
        }

        /// <summary>
        /// Credentials are appended with no separator in front, so the stored connection string
        /// must already end in ';' or be empty; for example "Host=a;" with user "u" gives
        /// "Host=a;UserId=u;".
        /// </summary>
        private string BuildConnectionString()
        {
            string connectionString = _currentDataRequest.Connection.ConnectionString;
            string user = _currentDataRequest.Connection.User;
            string pass = _currentDataRequest.Connection.Password;

            if (!string.IsNullOrWhiteSpace(user))
            {
                connectionString += $"UserId={user};";
            }

            if (!string.IsNullOrWhiteSpace(pass))
            {
                connectionString += $"Password={pass};";
            }

            return connectionString;
        }

    }

    /// <summary>
    /// Carries the ExecuteInfo of a failed load so the caller can report its state, error and
    /// progress.
    /// </summary>
    public class GetDataException : Exception
    {
        public ExecuteInfo ExecuteInfo { get; set; }

        public GetDataException(ExecuteInfo executeInfo, string message) : base(message)
        {
            this.ExecuteInfo = executeInfo;
        }
        public GetDataException(ExecuteInfo executeInfo, string message, Exception innerException) : base(message, innerException)
        {
            this.ExecuteInfo = executeInfo;
        }
    }
}
