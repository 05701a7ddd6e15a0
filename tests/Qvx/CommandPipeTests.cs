/*
 * Tests QvxCommandPipe against a named pipe server that plays the engine's side. Each packet is a
 * four-byte big-endian length, then UTF-8 XML ending in a zero byte; WritePacket and ReadPacket
 * build and check that framing from the engine's end. The test sends a QVX_CONNECT request and
 * checks the parsed QvxRequest, reads back a reply, then sends an unknown command, a cut-off XML
 * body and finally disconnects, expecting an exception each time.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using IxroRa.Qvx.QvxLibrary;
using Xunit;

namespace Tests.Qvx
{
    public class CommandPipeTests
    {
        /// <summary>
        /// The pipe needs a QvxServer; these methods throw so that any attempt to create a
        /// connection shows up as a failure.
        /// </summary>
        private sealed class NoServer : QvxServer
        {
            public override QvxConnection CreateConnection() => throw new System.NotSupportedException();
            public override string CreateConnectionString() => throw new System.NotSupportedException();
        }

        internal static void WritePacket(Stream stream, string xml)
        {
            // The length counts the trailing zero: 10 bytes of XML give 11, sent as 00 00 00 0B.
            var body = Encoding.UTF8.GetBytes(xml + "\0");
            stream.Write(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length }, 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        internal static XmlDocument ReadPacket(Stream stream)
        {
            var header = new byte[4];
            // A stream read may return fewer bytes than asked, so it loops until all four header
            // bytes are in.
            for (int read = 0; read < 4;) read += stream.Read(header, read, 4 - read);
            int length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            var body = new byte[length];
            for (int read = 0; read < length;) read += stream.Read(body, read, length - read);
            // The last byte must be the zero terminator, and it is left out before the XML is
            // parsed.
            Assert.Equal(0, body[length - 1]);
            var document = new XmlDocument();
            document.LoadXml(Encoding.UTF8.GetString(body, 0, length - 1));
            return document;
        }

        [Fact]
        public void RequestAndReplyTravelOverANamedPipePair()
        {
            var name = "qvxtest_" + System.Guid.NewGuid().ToString("N");
            using (var engine = new NamedPipeServerStream(name, PipeDirection.InOut))
            {
                // Connect blocks until the pipe is accepted, so it runs on a task while the server
                // side waits for the connection.
                var connecting = Task.Run(() => QvxCommandPipe.Connect(new NoServer(), name));
                engine.WaitForConnection();
                using (var pipe = connecting.Result)
                {
                    WritePacket(engine, "<QvxRequest><Command>QVX_CONNECT</Command><Parameters><String>host=a;port=1</String></Parameters><UserId>u1</UserId></QvxRequest>");
                    var request = new QvxRequest(pipe.ReadPacket(EngineCallContext.UnavailableEngineCallContext));
                    Assert.Equal(QvxCommand.QVX_CONNECT, request.Command);
                    Assert.Equal(new[] { "host=a;port=1" }, request.Parameters);
                    Assert.Equal("u1", request.UserId);
                    // The request has no AppId element, so AppIdPassed is false.
                    Assert.False(request.AppIdPassed);

                    pipe.SendReply(QvxResult.QVX_TABLE_NOT_FOUND, "out", "no such table", EngineCallContext.UnavailableEngineCallContext);
                    var reply = ReadPacket(engine).DocumentElement;
                    Assert.Equal("QVX_TABLE_NOT_FOUND", reply["Result"].InnerText);
                    Assert.Equal("out", reply["OutputValues"]["String"].InnerText);
                    Assert.Equal("no such table", reply["ErrorMessage"].InnerText);

                    WritePacket(engine, "<QvxRequest><Command>QVX_NO_SUCH_COMMAND</Command></QvxRequest>");
                    // The unknown command is rejected within reading and parsing into QvxRequest;
                    // the cut-off XML below is rejected by ReadPacket alone.
                    Assert.Throws<QvxMalformedPacketException>(() => new QvxRequest(pipe.ReadPacket(EngineCallContext.UnavailableEngineCallContext)));
                    WritePacket(engine, "<QvxRequest><Command>");
                    Assert.Throws<QvxMalformedPacketException>(() => pipe.ReadPacket(EngineCallContext.UnavailableEngineCallContext));

                    engine.Disconnect();
                    // Once the engine end disconnects, reading fails with IOException.
                    Assert.Throws<IOException>(() => pipe.ReadPacket(EngineCallContext.UnavailableEngineCallContext));
                }
            }
        }
    }
}
