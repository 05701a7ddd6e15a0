using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace Garvovex.Connectors.SDK.Qvx.Automation
{
    /// <summary>
    /// The server end of a command pipe, for a connector that is not started by the engine with a
    /// pipe to connect to: it creates the pipe, named after the consumer and the process it is
    /// attached to, and waits for the client.
    /// </summary>
    public class ConnectorQvxServer
    {
        private readonly string exePath;
        private readonly Action<string> log;
        private readonly string consumerProcessName;
        private Process process;

        public ConnectorQvxServer(string exePath, Action<string> log, string consumerProcessName)
        {
            this.exePath = exePath;
            this.log = log ?? (_ => { });
            this.consumerProcessName = consumerProcessName;
        }

        public PipeStream CommandPipe { get; private set; }

        /// <summary>
        /// The pipe's name: consumer name and the attached process's id.
        /// </summary>
        public string PipeName => $"{consumerProcessName}.{process?.Id}";

        public void Attach(Process process)
        {
            this.process = process;
        }

        /// <summary>
        /// Creates the command pipe and waits until a client connects to it.
        /// </summary>
        public void Listen()
        {
            if (process == null)
            {
                throw new InvalidOperationException("Attach must be called before Listen");
            }

            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1);
            log($"{Path.GetFileName(exePath)}: waiting on command pipe '{PipeName}'");
            pipe.WaitForConnection();
            log($"{Path.GetFileName(exePath)}: client connected to command pipe '{PipeName}'");
            CommandPipe = pipe;
        }
    }
}
