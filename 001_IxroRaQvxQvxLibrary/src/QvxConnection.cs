using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using IxroRa.Qvx.QvxLibrary.Logging;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// One connection of the engine: Connect parses the connection string and calls Init, ExtractQuery
    /// gives a query's table, and the table's header and rows are written as a QVX stream.
    /// </summary>
    public abstract class QvxConnection : IDisposable
    {
        public static readonly Encoding StdEncoding = new UTF8Encoding(false);

        /// <summary>Ends the header XML of a QVX stream.</summary>
        private const byte HeaderTerminator = 0x00;

        protected internal bool recycled;

        protected QvxConnection()
        {
            MParameters = new Dictionary<string, string>();
            MTables = new List<QvxTable>();
        }

        public List<QvxTable> MTables { get; set; }

        public Dictionary<string, string> MParameters { get; private set; }

        public QvxConnectOptions Options { get; private set; }

        public Exception Exception { get; set; }

        public ExecuteInfo ExecuteInfo { get; set; }

        /// <summary>The engine's ids of the gRPC request the connection serves now.</summary>
        public EngineCallContext CallContext { get; set; }

        /// <summary>
        /// Set by a connection whose table header comes with the data, once it is known; null where the header
        /// is known from the statement.
        /// </summary>
        public ManualResetEventSlim TableHeadersReadyEvent { get; protected set; }

        public abstract void Init();

        /// <summary>
        /// Splits "key=value;..." into MParameters through AddParameterDelegate, keeps the options and calls Init.
        /// </summary>
        public void Connect(string connectionString, QvxConnectOptions options, EngineCallContext engineCallContext)
        {
            Options = options;
            MParameters.Clear();
            foreach (var parameter in ParseConnectionString(connectionString))
                AddParameterDelegate(MParameters, parameter.Key, parameter.Value);
            QvxLogger.Debug("Connect() - " + MParameters.Count + " parameters", engineCallContext ?? EngineCallContext.UnavailableEngineCallContext);
            Init();
        }

        /// <summary>
        /// The raw (not decoded) keys and values of "key=value;..."; a value may hold further '='.
        /// </summary>
        public static IDictionary<string, string> ParseConnectionString(string connectionString)
        {
            return ConnectionStringParser.Parse(connectionString, false);
        }

        protected virtual void AddParameterDelegate(Dictionary<string, string> parameterDictionary, string parameterName, string parameterValue)
        {
            parameterDictionary.Add(parameterName, parameterValue);
        }

        public virtual QvxDataTable ExtractQuery(string query, List<QvxTable> tables, EngineCallContext engineCallContext)
        {
            throw new NotSupportedException("ExtractQuery is not implemented by this connection.");
        }

        /// <summary>
        /// Answers QVX_EXECUTE: extracts the query, connects the engine's data pipe, writes the table header and
        /// returns, while a worker writes the rows. The result is the byte size of a streamed file, or -1 where
        /// no size is known before the rows are written or something went wrong. A failure is stored in
        /// Exception and handed to onError, from where QVX_GET_EXECUTE_ERROR answers it; the data pipe is then
        /// closed, so the engine's read of it ends.
        /// </summary>
        public long Execute(string statement, string dataPipeName, string resourcePath, Action<Exception> onError,
            Action onClearExecuteError, EngineCallContext engineCallContext)
        {
            onClearExecuteError?.Invoke();
            Exception = null;
            DataPipe dataPipe = null;
            QvxDataTable table;
            Stream stream;
            long size = -1;
            try
            {
                table = ExtractQuery(statement, MTables, engineCallContext);
                dataPipe = DataPipe.Connect(this, dataPipeName);
                stream = dataPipe.GetStream(engineCallContext);
                if (table is QvxStreamingDataTable streamingTable)
                    size = GetDataStreamSize(streamingTable, engineCallContext);
                else if (table != null)
                    TransmitTableHeader(table, stream);
                stream.Flush();
            }
            catch (Exception ex)
            {
                OnExecuteFailed(ex, onError, engineCallContext);
                CloseDataPipe(dataPipe ?? DataPipe.Connect(this, dataPipeName), true, engineCallContext);
                return -1;
            }

            var worker = new Thread(() =>
            {
                try
                {
                    WriteTableItemsToStream(table, stream, engineCallContext);
                }
                catch (Exception ex)
                {
                    OnExecuteFailed(ex, onError, engineCallContext);
                }
                finally
                {
                    CloseDataPipe(dataPipe, false, engineCallContext);
                }
            }) { IsBackground = true, Name = "QvxExecute" };
            worker.Start();
            return size;
        }

        private void OnExecuteFailed(Exception ex, Action<Exception> onError, EngineCallContext engineCallContext)
        {
            QvxLogger.Error("Execute() - failed", engineCallContext, ex);
            Exception = ex;
            onError?.Invoke(ex);
        }

        private static void CloseDataPipe(DataPipe dataPipe, bool connect, EngineCallContext engineCallContext)
        {
            try
            {
                if (connect)
                    dataPipe.WaitForConnection();
                dataPipe.Dispose();
            }
            catch (IOException ex)
            {
                QvxLogger.Warn("Execute() - closing the data pipe: " + ex.Message, engineCallContext);
            }
        }

        /// <summary>
        /// Writes the table's XML header and the 0x00 that ends it; a streamed file carries its own header.
        /// </summary>
        public void TransmitTableHeader(QvxDataTable table, Stream stream)
        {
            if (table == null || table is QvxStreamingDataTable)
                return;
            table.Table.Transmit(stream);
            stream.WriteByte(HeaderTerminator);
        }

        public void WriteTableItemsToStream(QvxDataTable table, Stream stream, EngineCallContext engineCallContext)
        {
            if (table is QvxStreamingDataTable streamingTable)
                WriteStreamDatatoStream(streamingTable, stream, engineCallContext);
            else
                WriteTableItemsToStreamImpl(table, stream, engineCallContext);
        }

        protected virtual void WriteTableItemsToStreamImpl(QvxDataTable table, Stream stream, EngineCallContext engineCallContext)
        {
            throw new NotSupportedException("Writing rows is not implemented by this connection.");
        }

        protected virtual long GetDataStreamSize(QvxStreamingDataTable table, EngineCallContext engineCallContext)
        {
            return new FileInfo(table.FilePath).Length;
        }

        protected virtual void WriteStreamDatatoStream(QvxStreamingDataTable table, Stream stream, EngineCallContext engineCallContext)
        {
            using (var file = File.OpenRead(table.FilePath))
                file.CopyTo(stream);
            stream.Flush();
        }

        protected virtual QvxField[] GetFields(QvxTable table)
        {
            return table.Fields;
        }

        internal virtual void Reset()
        {
            Exception = null;
        }

        internal virtual void Recycle()
        {
            recycled = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
