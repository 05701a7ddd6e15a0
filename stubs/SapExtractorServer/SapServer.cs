// STAND-IN: this file stands in for the SAP-side network server that the Extractor talks to over TCP, which
// can't be had here. It speaks the Extractor's wire protocol (UTF-16LE text between start and stop bytes,
// fields split by "!#|") and answers test connection (3), function module queries (7), extractions (1 tRFC,
// 2 IDoc) and disconnect (11) from the in-memory SapSystem.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SapExtractorServer
{
    /// <summary>Listens on 127.0.0.1; one thread per connection. Start(0) picks a free port.</summary>
    public class SapServer
    {
        private const string D = "!#|";
        private static readonly byte[] StartPacket = { 27, 53, 18, 8 };
        private static readonly byte[] StopPacket = { 9, 19, 54, 45 };
        private const int RowsPerPacket = 100;

        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public SapSystem Sap { get; } = new SapSystem();
        public int Port { get; private set; }
        /// <summary>Extra wait before the rows of an extraction, as a slow SAP system would take.</summary>
        public TimeSpan RowDelay { get; set; } = TimeSpan.Zero;
        /// <summary>Told each request and each error; the console program writes them out.</summary>
        public Action<string> Log { get; set; }

        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
            return Port;
        }

        public void Stop()
        {
            _listener?.Stop();
            lock (_clients)
            {
                foreach (var c in _clients)
                    c.Close();
                _clients.Clear();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            var buffer = new List<byte>();
            try
            {
                var stream = client.GetStream();
                string request;
                while ((request = ReadFrame(stream, buffer)) != null)
                {
                    Log?.Invoke(request);
                    var p = request.Split(new[] { D }, StringSplitOptions.None);
                    switch (p[0])
                    {
                        case "3":
                            stream.Write(TestConnection(p));
                            break;
                        case "7":
                            stream.Write(CallFunction(p));
                            break;
                        case "1":
                        case "2":
                            Extract(client.Client, stream, p);
                            break;
                        case "11":
                            stream.Write(Frame($"11{D}SUCCESS{D}"));
                            return;
                        default:
                            stream.Write(Failed($"Unknown request code {p[0]}"));
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // A connection's end or a broken request ends only that connection's thread.
                Log?.Invoke("connection closed: " + e.Message);
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        /// <summary>Reads one request frame: start bytes, UTF-16LE text, stop bytes at an even offset. Null at end of stream.</summary>
        private static string ReadFrame(NetworkStream stream, List<byte> buffer)
        {
            var chunk = new byte[64 * 1024];
            while (true)
            {
                int start = IndexOf(buffer, StartPacket, 0);
                for (int i = start + 4; start >= 0 && i + 4 <= buffer.Count; i += 2)
                {
                    if (IndexOf(buffer, StopPacket, i) != i)
                        continue;
                    var text = Encoding.Unicode.GetString(buffer.GetRange(start + 4, i - start - 4).ToArray());
                    buffer.RemoveRange(0, i + 4);
                    return text;
                }
                int n = stream.Read(chunk, 0, chunk.Length);
                if (n <= 0)
                    return null;
                buffer.AddRange(chunk.Take(n));
            }
        }

        private static int IndexOf(List<byte> buffer, byte[] pattern, int from)
        {
            for (int i = from; i + pattern.Length <= buffer.Count; i++)
                if (!pattern.Where((b, k) => buffer[i + k] != b).Any())
                    return i;
            return -1;
        }

        /// <summary>A text frame: start bytes, UTF-16LE text, one NUL character, stop bytes.</summary>
        private static byte[] Frame(string text) => StartPacket.Concat(Encoding.Unicode.GetBytes(text + "\0")).Concat(StopPacket).ToArray();

        private byte[] Failed(string message)
        {
            Log?.Invoke("FAILED: " + message);
            return Frame($"4{D}0{D}FAILED: {message}{D}");
        }

        /// <summary>
        /// 3!#|!#|COMMS_VER_6.6!#|connection string!#|user!#|password!#|workstation!#|ip!#| → one frame with SUCCESS or
        /// FAILED; the logon wants a user name and a password.
        /// </summary>
        private static byte[] TestConnection(string[] p)
        {
            if (p.Length < 3 || p[2] != "COMMS_VER_6.6")
                return Frame($"3{D}FAILED: protocol version {(p.Length < 3 ? "" : p[2])} is not COMMS_VER_6.6{D}");
            if (p.Length < 6 || string.IsNullOrEmpty(p[4]) || string.IsNullOrEmpty(p[5]))
                return Frame($"3{D}FAILED: Name or password is incorrect{D}");
            return Frame($"3{D}SUCCESS{D}");
        }

        /// <summary>
        /// 7!#|FUNCTION!#|n!#|(NAME!#|VALUE!#|)×n m!#|(TABLE!#|k!#|(COLUMN!#|)×k)×m ENDOFSTRING!#| → one column package per
        /// requested column, in the requested order, then DATACOMPLETE; all in one write.
        /// </summary>
        private byte[] CallFunction(string[] p)
        {
            try
            {
                int i = 1;
                var function = p[i++];
                var imports = new Dictionary<string, string>();
                for (int n = int.Parse(p[i++]); n > 0; n--, i += 2)
                    imports[p[i]] = p[i + 1];
                var requested = new List<KeyValuePair<string, string[]>>();
                for (int n = int.Parse(p[i++]); n > 0; n--)
                {
                    var table = p[i++];
                    int columns = int.Parse(p[i++]);
                    requested.Add(new KeyValuePair<string, string[]>(table, p.Skip(i).Take(columns).ToArray()));
                    i += columns;
                }
                var tables = Sap.Call(function, imports);
                var reply = new List<byte>();
                foreach (var t in requested)
                {
                    if (!tables.TryGetValue(t.Key, out var rows))
                        throw new SapException($"Function module {function} has no table {t.Key}");
                    foreach (var column in t.Value)
                        reply.AddRange(Frame($"5{D}{t.Key}{D}{column}{D}{rows.Count}{D}" +
                                             string.Concat(rows.Select(r => (r.TryGetValue(column, out var v) ? v : "") + D)) + $"ENDOFSTRING{D}"));
                }
                reply.AddRange(Frame($"4{D}0{D}DATACOMPLETE{D}6.6.0{D}"));
                return reply.ToArray();
            }
            catch (Exception e) when (e is SapException || e is FormatException || e is IndexOutOfRangeException)
            {
                return Failed(e is SapException ? e.Message : "Could not parse the request");
            }
        }

        /// <summary>
        /// 1|2!#|KEY VALUE#...#[WHERE#FIELD SIGN OPTION LOW [HIGH]#...]!#|n!#|(FIELD!#|SIGN!#|OPTION!#|LOW!#|HIGH!#|)×n →
        /// the metadata alone, a pause, then the row packets and DATACOMPLETE in one write; or only a FAILED message.
        /// </summary>
        private void Extract(Socket socket, NetworkStream stream, string[] p)
        {
            List<string[]> rows;
            List<SapField> fields;
            try
            {
                var keys = new Dictionary<string, string>();
                foreach (var pair in p[1].Split('#').TakeWhile(s => s != "WHERE").Where(s => s.Length > 0))
                {
                    int blank = pair.IndexOf(' ');
                    keys[blank < 0 ? pair : pair.Substring(0, blank)] = blank < 0 ? "" : pair.Substring(blank + 1);
                }
                var conditions = new List<SapCondition>();
                for (int n = int.Parse(p[2]), i = 3; n > 0; n--, i += 5)
                    conditions.Add(new SapCondition { Field = p[i], Sign = p[i + 1], Option = p[i + 2], Low = p[i + 3], High = p[i + 4] });
                rows = Sap.Extract(keys, conditions, out fields);
                bool hierarchy = keys.TryGetValue("UPDMODE", out var mode) && mode.Trim() == "H";
                stream.Write(Frame(Metadata(keys["EXTRACTOR"], fields, hierarchy)));
            }
            catch (Exception e) when (e is SapException || e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
            {
                stream.Write(Failed(e is SapException ? e.Message : "Could not parse the request"));
                return;
            }

            // The client reads the metadata with one receive: anything arriving with it would be lost. A client that
            // gave up waiting meanwhile (it sends DISCONNECT or closes) gets no rows.
            if (socket.Poll((int)(TimeSpan.FromMilliseconds(300) + RowDelay).TotalMilliseconds * 1000, SelectMode.SelectRead))
                return;
            int rowLength = fields.Sum(f => f.Length);
            var reply = new List<byte>();
            for (int i = 0; i < rows.Count; i += RowsPerPacket)
            {
                var batch = rows.Skip(i).Take(RowsPerPacket).ToList();
                // Header, one filler character, then each row in rowLength characters plus a NUL; nothing before the stop bytes.
                var text = $"8{D}{rowLength + 1}{D}{batch.Count}{D} " +
                           string.Concat(batch.Select(r => string.Concat(fields.Select((f, k) => f.Format(r[k]))) + "\0"));
                reply.AddRange(StartPacket.Concat(Encoding.Unicode.GetBytes(text)).Concat(StopPacket));
            }
            reply.AddRange(Frame($"6{D}DATACOMPLETE{D}6.6.0{D}"));
            stream.Write(reply.ToArray());
        }

        /// <summary>
        /// METADATA: 6!#|METADATA!#|extractor!#|n!#|(TYPE!#|NAME!#|START!#|LENGTH!#|)×n;
        /// HIERMETADATA: 6!#|HIERMETADATA!#|(TYPE!#|NAME!#|START!#|LENGTH!#|)×n X!#|ENDOFSTRING!#| with starts counted
        /// from the start of the IDoc data record, which the client makes relative to the first field.
        /// </summary>
        private static string Metadata(string extractor, List<SapField> fields, bool hierarchy)
        {
            var sb = new StringBuilder(hierarchy ? $"6{D}HIERMETADATA{D}" : $"6{D}METADATA{D}{extractor.Trim()}{D}{fields.Count}{D}");
            int start = hierarchy ? 63 : 0;
            foreach (var f in fields)
            {
                sb.Append($"{f.WireType}{D}{f.Name}{D}{start}{D}{f.Length}{D}");
                start += f.Length;
            }
            return hierarchy ? sb.Append($"X{D}ENDOFSTRING{D}").ToString() : sb.ToString();
        }
    }

    internal static class StreamExtensions
    {
        public static void Write(this Stream stream, byte[] bytes) => stream.Write(bytes, 0, bytes.Length);
    }
}
