namespace IxroRa.Qvx.QvxLibrary
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using IxroRa.Qvx.QvxLibrary.Logging;

    /// <summary>
    /// Runs one gRPC data request against a connector's connections. The host gives how a connection is made,
    /// how a statement's table header is read, and how the rows are read into a collection (with a rows-ready
    /// and a complete event); the rows are read on a worker thread.
    /// </summary>
    public class ConnectorQvxExecute
    {
        private readonly Func<QvxConnection> createConnection;
        private readonly Func<QvxConnection, string, QvxDataTable> getTableMetadata;
        private readonly Action<QvxConnection, BlockingCollection<object[]>, GetDataOptions, ManualResetEventSlim, ManualResetEventSlim, CancellationToken> getData;
        private readonly CancellationTokenSource cancellation;
        private string statement;

        public ConnectorQvxExecute(
            Func<QvxConnection> createConnection,
            Func<QvxConnection, string, QvxDataTable> getTableMetadata,
            Action<QvxConnection, BlockingCollection<object[]>, GetDataOptions, ManualResetEventSlim, ManualResetEventSlim, CancellationToken> getData,
            CancellationToken cancellationToken)
        {
            this.createConnection = createConnection;
            this.getTableMetadata = getTableMetadata;
            this.getData = getData;
            this.cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }

        /// <summary>
        /// Makes a connection and connects it with the connection string.
        /// </summary>
        public QvxConnection GetConnection(string connectionString)
        {
            QvxConnection connection = this.createConnection();
            connection.Connect(connectionString, null, null);
            return connection;
        }

        public void ReleaseConnection(QvxConnection connection)
        {
            connection.Dispose();
        }

        public QvxDataTable GetTableMetadata(QvxConnection connection, string statement)
        {
            this.statement = statement;
            return this.getTableMetadata(connection, statement);
        }

        /// <summary>
        /// The header of a table whose fields come with the data: the statement's header, asked again once the
        /// connection has them.
        /// </summary>
        public QvxDataTable GetTableMetadata(QvxConnection connection)
        {
            return this.getTableMetadata(connection, this.statement);
        }

        /// <summary>
        /// Starts reading the rows into the collection on a worker. The collection is completed and the complete
        /// event set when the worker ends; a failure is stored in the connection's Exception.
        /// </summary>
        public WriteDataInfo StartGetData(QvxConnection connection, BlockingCollection<object[]> rowCollection, GetDataOptions getDataOptions)
        {
            var rowsReadyEvent = new ManualResetEventSlim(false);
            var completeEvent = new ManualResetEventSlim(false);
            CancellationToken token = this.cancellation.Token;
            var worker = new Thread(() =>
            {
                try
                {
                    this.getData(connection, rowCollection, getDataOptions, rowsReadyEvent, completeEvent, token);
                }
                catch (Exception exception)
                {
                    QvxLogger.Error("Error reading the rows of a gRPC data request", connection.CallContext ?? EngineCallContext.UnavailableEngineCallContext, exception);
                    connection.Exception = connection.Exception ?? exception;
                }
                finally
                {
                    rowCollection.CompleteAdding();
                    completeEvent.Set();
                }
            }) { IsBackground = true, Name = "GrpcGetData" };
            worker.Start();
            return new WriteDataInfo { RowCollection = rowCollection, Token = token, GetDataCompleteEvent = completeEvent };
        }

        /// <summary>
        /// Stops a worker that still reads: the rows are written, or writing has stopped.
        /// </summary>
        public void EndGetData()
        {
            this.cancellation.Cancel();
        }
    }

    /// <summary>
    /// Handle on the running worker of a data request: its rows, the token that stops their writing, and the
    /// event set when the worker ends.
    /// </summary>
    public class WriteDataInfo
    {
        public BlockingCollection<object[]> RowCollection { get; set; }
        public CancellationToken Token { get; set; }
        public ManualResetEventSlim GetDataCompleteEvent { get; set; }
    }

    /// <summary>
    /// One gRPC data request: its execute info, the executor that reads it and the collection its rows pass
    /// through (bounded, so a slow client holds the reading back).
    /// </summary>
    public class GetDataTask : IDisposable
    {
        private const int MaxBufferedRows = 10000;

        public GetDataTask(string dataSourceId, ConnectorQvxExecute connectorQvxExecute)
        {
            this.ExecuteInfo = new ExecuteInfo { DataSourceId = dataSourceId };
            this.ConnectorQvxExecute = connectorQvxExecute;
            this.SourceDataRows = new BlockingCollection<object[]>(MaxBufferedRows);
        }

        public ExecuteInfo ExecuteInfo { get; private set; }
        public ConnectorQvxExecute ConnectorQvxExecute { get; private set; }
        public BlockingCollection<object[]> SourceDataRows { get; private set; }
        public Exception Exception { get; set; }

        /// <summary>
        /// Stops the worker if it still reads; the rows collection is left to it.
        /// </summary>
        public void Dispose()
        {
            this.ConnectorQvxExecute.EndGetData();
        }
    }
}
