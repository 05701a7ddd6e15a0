/*
 * Base for named-pipe wrappers: it holds either a server or a client pipe stream, connects it on
 * demand and disposes it. isServer decides which concrete stream type ConnectPipe casts to.
 * Subclasses must therefore set it to match the stream they create.
 */
using System;
using System.IO.Pipes;

namespace IxroRa.Qvx.QvxLibrary
{
	abstract class QvxPipe : IDisposable
	{
		protected internal bool isServer;
		protected internal bool isConnected;
        protected internal PipeStream pipeStream;
        private bool disposed;

        protected internal void ConnectPipe()
        {
            if (isServer)
            {
                var serverStream = (NamedPipeServerStream)pipeStream;
                // Blocks until the other side connects; no timeout is given.
                serverStream.WaitForConnection();
            }
            else
            {
                var clientStream = (NamedPipeClientStream)pipeStream;
                clientStream.Connect();
            }
            isConnected = true;
        }

        internal void WaitForConnection()
        {
            if (disposed)
                return;
            if (isConnected)
                return;
            ConnectPipe();
        }

        internal QvxPipe() : base() { }

        internal static string SplitServerName(ref string pipeName)
        {
            string serverName;
            string[] connectionParts = pipeName.Split('\\');
            // Example: \\srv\pipe\data splits into '', '', 'srv', 'pipe', 'data'. Anything else,
            // such as a bare 'data', keeps pipeName unchanged and uses '.'.
            if (connectionParts.Length == 5 && connectionParts[0] == "" && connectionParts[1] == "" && connectionParts[3] == "pipe")
            {
                serverName = connectionParts[2];
                pipeName = connectionParts[4];
            }
            else
                serverName = ".";
            return serverName;
        }

        protected internal bool Disposed
        {
            get
            {
                return disposed;
            }
        }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~QvxPipe()
		{
			// The finalizer passes false, so only the flag is set and the pipe stream is not
			// touched.
			Dispose(false);
		} 

		protected internal virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing && pipeStream != null)
				{
					pipeStream.Dispose();
                    pipeStream = null;
				}
			}

			// The flag is set even on repeat calls. Those calls find pipeStream already null and
			// do nothing else.
			disposed = true;
		}
	}
}
