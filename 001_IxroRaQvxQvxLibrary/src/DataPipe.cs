/*
 * Wraps one end of a named pipe used for data. The server end reads (PipeDirection.In), and the
 * client end writes (PipeDirection.Out) through a BufferedStream. Neither end connects when it is
 * built; the first GetStream call blocks in ConnectPipe until the peer is present. Each GetStream
 * call hands out a new SyncStream over the same underlying stream. Dispose flushes buffered client
 * data before the base class disposes the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;

using IxroRa.Qvx.QvxLibrary.Logging;

namespace IxroRa.Qvx.QvxLibrary
{
    internal sealed class DataPipe : QvxPipe
    {
        private BufferedStream bufferedstream;

        public QvxConnection Connection { get; private set; }

        private DataPipe(QvxConnection connection)
            : base()
        {
            this.Connection = connection;
        }

        internal DataPipe(QvxConnection connection, string pipeName)
        {
            Connection = connection;
            isServer = true;
            isConnected = false;
            pipeStream = new NamedPipeServerStream(pipeName, PipeDirection.In);
        }

        /// <summary>
        /// Accepts a bare pipe name or a full path (QvxPipe.SplitServerName).
        /// </summary>
        internal static DataPipe Connect(QvxConnection connection, string pipeName)
        {
            if (string.IsNullOrEmpty(pipeName))
            {
                QvxLogger.Error("Connect() - ArgumentNullException(\"pipeName\")", (Exception)null);
                throw new ArgumentNullException("pipeName");
            }
            // pipeName is rewritten in place: the path \\srv\pipe\name yields server 'srv' and
            // pipe 'name'.
            string serverName = SplitServerName(ref pipeName);
            return DataPipe.Connect(connection, pipeName, serverName);
        }

        internal static DataPipe Connect(QvxConnection connection, string pipeName, string serverName)
        {
            // A null or empty server name means the local machine, '.'.
            if (serverName == null || serverName == "")
                serverName = ".";

            var client = new DataPipe(connection);
            client.isServer = false;
            client.pipeStream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.Out);
            // Client writes go through this buffer, so bytes reach the pipe only on Flush or when
            // the buffer fills. Server reads use the pipe stream directly.
            client.bufferedstream = new BufferedStream(client.pipeStream);
            client.isConnected = false;

            return client;
        }

        internal Stream GetStream(EngineCallContext engineCallContext)
        {
            if(Disposed)
            {
                const string msg = "GetStream() - pipe has been disposed, stream is no longer available.";
                QvxLogger.Error(msg, engineCallContext);
                throw new ObjectDisposedException("DataPipe", msg); 
            }

            if (!isConnected)
                ConnectPipe();
            if (isServer)
                return new SyncStream(pipeStream);
            // SyncStream ignores Close and Dispose, so a caller disposing the returned stream
            // leaves the pipe open. The pipe is released only by disposing this DataPipe.
            return new SyncStream(bufferedstream);
        }

        protected internal override void Dispose(bool disposing)
        {
            if (disposing && bufferedstream != null)
            {
                // The flush must come before base.Dispose, because once the pipe stream is
                // disposed the buffered bytes can no longer be written.
                bufferedstream.Flush();
                bufferedstream.Close();
                bufferedstream = null;
            }

            base.Dispose(disposing);
        }
    }
}
