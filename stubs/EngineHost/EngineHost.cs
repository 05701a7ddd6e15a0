// STAND-IN: this file stands in for the engine, the host program that drives a connector over named pipes and
// can't be had here. Like the engine it is the server of both pipes: it creates the command pipe, sends QVX
// requests and reads the replies, and for QVX_EXECUTE creates the data pipe named in the request and reads the
// table from it. Program.cs wraps it as a console program that starts the connector under Mono; a test may
// drive it in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace Stubs.Engine
{
    /// <summary>
    /// A reply of the program: the result's name, the output values and the error message.
    /// </summary>
    public class EngineReply
    {
        public string Result { get; set; }
        public string[] OutputValues { get; set; } = new string[0];
        public string ErrorMessage { get; set; }

        /// <summary>Set for QVX_EXECUTE when the program connected the data pipe: the saved stream and its table.</summary>
        public string DataFile { get; set; }
        public QvxStreamTable Table { get; set; }
    }

    /// <summary>
    /// The engine's end of the command pipe. Each packet, both ways, is a 4-byte big-endian length followed by
    /// UTF-8 XML ending in one 0x00 byte that the length counts.
    /// </summary>
    public class EngineHost : IDisposable
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly NamedPipeServerStream commandPipe;
        private readonly TextWriter output;
        private Task connecting;

        /// <summary>
        /// Creates the command pipe; the program connects to it by name.
        /// </summary>
        public EngineHost(string pipeName, TextWriter output = null)
        {
            PipeName = pipeName;
            this.output = output ?? TextWriter.Null;
            commandPipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        public string PipeName { get; }

        /// <summary>Where QVX_EXECUTE saves each stream, as &lt;data pipe name&gt;.qvx.</summary>
        public string OutputDirectory { get; set; } = ".";

        /// <summary>
        /// Waits for the program to connect; false when it does not within the timeout (it may be called again).
        /// </summary>
        public bool WaitForProgram(TimeSpan timeout)
        {
            if (connecting == null)
                connecting = commandPipe.WaitForConnectionAsync();
            return connecting.Wait(timeout);
        }

        /// <summary>
        /// Sends one request and reads its reply; QVX_EXECUTE goes through Execute.
        /// </summary>
        public EngineReply Send(string command, params string[] parameters)
        {
            if (command == "QVX_EXECUTE" && parameters.Length >= 2)
                return Execute(parameters);
            WritePacket(command, parameters);
            return ReadReply();
        }

        /// <summary>
        /// Creates the data pipe named in parameters[1], sends QVX_EXECUTE ([0] statement, [1] data pipe,
        /// [2] resource path) and reads the stream while the reply comes. The stream is saved to
        /// OutputDirectory/&lt;data pipe name&gt;.qvx and read into the reply's Table.
        /// </summary>
        public EngineReply Execute(params string[] parameters)
        {
            var dataPipeName = parameters[1];
            using (var dataPipe = new NamedPipeServerStream(dataPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var connecting = dataPipe.WaitForConnectionAsync();
                WritePacket("QVX_EXECUTE", parameters);
                var reply = ReadReply();
                // A refused request never connects the data pipe: no stream to read.
                if (reply.Result != "QVX_OK" && !connecting.Wait(TimeSpan.FromSeconds(1)))
                    return reply;
                connecting.Wait();
                var bytes = new MemoryStream();
                dataPipe.CopyTo(bytes);
                reply.DataFile = Path.Combine(OutputDirectory, dataPipeName + ".qvx");
                File.WriteAllBytes(reply.DataFile, bytes.ToArray());
                bytes.Position = 0;
                if (bytes.Length > 0)
                    reply.Table = QvxStreamReader.Read(bytes);
                return reply;
            }
        }

        /// <summary>
        /// Sends the requests of a script and prints each reply. One request a line: the command, then its
        /// parameters, separated by '|' (each trimmed; an empty one is an empty string). Blank lines and
        /// lines starting with '#' are skipped. The script stops after QVX_TERMINATE.
        /// </summary>
        public void RunScript(TextReader script)
        {
            string line;
            while ((line = script.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;
                var fields = line.Split('|');
                var command = fields[0].Trim();
                var parameters = new string[fields.Length - 1];
                for (int i = 1; i < fields.Length; i++)
                    parameters[i - 1] = fields[i].Trim();
                output.WriteLine("> {0}{1}", command, parameters.Length == 0 ? "" : " | " + string.Join(" | ", parameters));
                Print(Send(command, parameters));
                if (command == "QVX_TERMINATE")
                    return;
            }
        }

        private void Print(EngineReply reply)
        {
            output.WriteLine("< {0}", reply.Result);
            foreach (var value in reply.OutputValues)
                output.WriteLine("  output: {0}", value);
            if (reply.ErrorMessage != null)
                output.WriteLine("  error: {0}", reply.ErrorMessage);
            if (reply.DataFile != null)
                output.WriteLine("  data: saved to {0}", reply.DataFile);
            if (reply.Table != null)
            {
                var names = new List<string>();
                foreach (var field in reply.Table.Fields)
                    names.Add(field.Name);
                output.WriteLine("  table: {0}", reply.Table.TableName);
                output.WriteLine("  fields: {0}", string.Join(", ", names));
                output.WriteLine("  rows: {0}{1}", reply.Table.Rows.Count, reply.Table.Complete ? "" : " (no end mark 0x1C)");
            }
        }

        private void WritePacket(string command, string[] parameters)
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("QvxRequest");
                writer.WriteElementString("Command", command);
                writer.WriteStartElement("Parameters");
                foreach (var parameter in parameters)
                    writer.WriteElementString("String", parameter);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            var body = Utf8.GetBytes(text + "\0");
            var length = new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length };
            commandPipe.Write(length, 0, 4);
            commandPipe.Write(body, 0, body.Length);
            commandPipe.Flush();
        }

        private EngineReply ReadReply()
        {
            var header = ReadExactly(4);
            var body = ReadExactly((header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3]);
            var document = new XmlDocument { XmlResolver = null };
            document.LoadXml(Utf8.GetString(body, 0, body[body.Length - 1] == 0 ? body.Length - 1 : body.Length));
            var root = document.DocumentElement;
            var reply = new EngineReply { Result = root["Result"]?.InnerText, ErrorMessage = root["ErrorMessage"]?.InnerText };
            var values = new List<string>();
            if (root["OutputValues"] != null)
                foreach (XmlElement value in root["OutputValues"].GetElementsByTagName("String"))
                    values.Add(value.InnerText);
            reply.OutputValues = values.ToArray();
            return reply;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = commandPipe.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new IOException("The program closed the command pipe.");
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            commandPipe.Dispose();
        }
    }
}
