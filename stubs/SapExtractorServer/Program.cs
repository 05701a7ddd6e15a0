// STAND-IN: the console start of the stand-in for the SAP-side network server (see SapServer.cs).
// Usage: SapExtractorServer.exe <port>; it serves 127.0.0.1:<port> until Enter is pressed or the process is ended.
using System;
using System.Threading;

namespace SapExtractorServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: SapExtractorServer.exe <port>");
                return 1;
            }
            var server = new SapServer { Log = Console.WriteLine };
            server.Start(port);
            Console.WriteLine($"SAP extractor server stand-in listening on 127.0.0.1:{server.Port}");
            // Without a console (stdin closed) it serves until the process is ended.
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            server.Stop();
            return 0;
        }
    }
}
