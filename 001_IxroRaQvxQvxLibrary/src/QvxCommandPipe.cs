/*
 * Frames the engine's XML commands and replies over a named pipe with blocking reads and writes.
 * ReadPacket waits for the connection, reads the length header and then exactly that many bytes,
 * and parses the text as XML. SendReply serializes a reply, appends the terminator and writes the
 * length-prefixed packet in one write. Connect builds the client end; the constructor wraps an
 * existing pipe of either kind.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Xml;

using IxroRa.Qvx.QvxLibrary.Logging;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// The connector's end of the engine's command pipe. Each packet, both ways, is a 4-byte big-endian
    /// length followed by UTF-8 XML text ending in one 0x00 byte that the length counts.
    /// </summary>
    internal sealed class QvxCommandPipe : QvxPipe
    {
        /// <summary>
        /// Caps the length header at 64 MiB (67108864 bytes), so a bad header cannot make
        /// ReadExactly allocate an arbitrary buffer.
        /// </summary>
        private const int MaxPacketLength = 64 * 1024 * 1024;
        private static readonly Encoding PacketEncoding = new UTF8Encoding(false);
        private readonly QvxServer server;

        internal QvxCommandPipe(QvxServer server, PipeStream pipe)
        {
            this.server = server;
            pipeStream = pipe;
            // Records whether this end is the server and whether the stream was already connected
            // when wrapped.
            isServer = pipe is NamedPipeServerStream;
            isConnected = pipe.IsConnected;
        }

        /// <summary>
        /// Connects as a client to the engine's pipe, a bare name or \\server\pipe\name, and blocks until it is there.
        /// </summary>
        internal static QvxCommandPipe Connect(QvxServer server, string pipeName)
        {
            // An empty name is also rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(pipeName))
                throw new ArgumentNullException("pipeName");
            string serverName = SplitServerName(ref pipeName);
            var commandPipe = new QvxCommandPipe(server, new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut));
            commandPipe.ConnectPipe();
            return commandPipe;
        }

        internal XmlDocument ReadPacket(EngineCallContext engineCallContext)
        {
            WaitForConnection();
            var header = ReadExactly(4);
            // Big-endian: the header bytes 00 00 01 00 give 256.
            int length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            // A header with its top bit set becomes a negative int and is rejected here, along
            // with zero.
            if (length <= 0 || length > MaxPacketLength)
                throw new QvxMalformedPacketException("Invalid packet length " + length);
            var body = ReadExactly(length);
            // The trailing 0x00 is counted in the length but dropped before parsing. For example,
            // "<a/>" plus 0x00 has length 5, and 4 bytes are decoded. A body without the 0x00 is
            // parsed whole.
            int textLength = body[length - 1] == 0 ? length - 1 : length;
            // With no XmlResolver, external resources referenced by the packet are not fetched.
            var document = new XmlDocument { XmlResolver = null };
            try
            {
                document.LoadXml(PacketEncoding.GetString(body, 0, textLength));
            }
            catch (XmlException ex)
            {
                QvxLogger.Error("ReadPacket() - malformed packet", engineCallContext, ex);
                // Only the message is carried on; the full XmlException was logged just above.
                throw new QvxMalformedPacketException(ex.Message);
            }
            return document;
        }

        internal void SendReply(QvxResult result, string outputValue, string errorMessage, EngineCallContext engineCallContext)
        {
            SendReply(new QvxReply(result, outputValue, errorMessage), engineCallContext);
        }

        /// <summary>
        /// Every request gets exactly one reply, so a null reply is sent as an empty QVX_OK.
        /// </summary>
        internal void SendReply(QvxReply reply, EngineCallContext engineCallContext)
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                (reply ?? new QvxReply(QvxResult.QVX_OK)).GenerateXML(writer);
            // For example, 20 bytes of XML give a length of 21 and a 25-byte packet.
            var body = PacketEncoding.GetBytes(text.ToString() + "\0");
            int length = body.Length;
            var packet = new byte[4 + length];
            // Each cast keeps the low 8 bits of the shifted length, which writes the same
            // big-endian order ReadPacket decodes.
            packet[0] = (byte)(length >> 24);
            packet[1] = (byte)(length >> 16);
            packet[2] = (byte)(length >> 8);
            packet[3] = (byte)length;
            Buffer.BlockCopy(body, 0, packet, 4, length);
            // A disposed pipe, whose stream is null, fails with ObjectDisposedException instead of
            // a NullReferenceException.
            var stream = pipeStream ?? throw new ObjectDisposedException("QvxCommandPipe");
            stream.Write(packet, 0, packet.Length);
            // Flushes so the reply leaves before the engine's next request is read.
            stream.Flush();
        }

        private byte[] ReadExactly(int count)
        {
            var stream = pipeStream ?? throw new ObjectDisposedException("QvxCommandPipe");
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Read can return fewer bytes than asked for, so the loop continues until count is
                // reached. A return of 0 means the other end closed.
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new IOException("The command pipe was closed by the other end.");
                read += n;
            }
            return buffer;
        }
    }
}
