// STAND-IN: the console start of the stand-in for the engine (EngineHost.cs). It starts the program under Mono
// as the engine does, with a parent window handle and the command pipe's name, and sends it a script.
using System;
using System.Diagnostics;
using System.IO;

namespace Stubs.Engine
{
    public static class Program
    {
        /// <summary>
        /// EngineHost.exe &lt;program.exe&gt; &lt;script&gt; [output directory]. Exit code: the program's, or 1
        /// when it did not connect.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono EngineHost.exe <program.exe> <script> [output directory]");
                return 2;
            }
            var pipeName = "engine_" + Guid.NewGuid().ToString("N");
            using (var host = new EngineHost(pipeName, Console.Out) { OutputDirectory = args.Length > 2 ? args[2] : "." })
            {
                var start = new ProcessStartInfo("mono", string.Format("\"{0}\" 0 {1}", Path.GetFullPath(args[0]), pipeName)) { UseShellExecute = false };
                using (var program = Process.Start(start))
                {
                    Console.WriteLine("started {0} (pid {1}), command pipe {2}", args[0], program.Id, pipeName);
                    bool connected = false;
                    for (int second = 0; !connected && second < 60 && !program.HasExited; second++)
                        connected = host.WaitForProgram(TimeSpan.FromSeconds(1));
                    if (!connected)
                    {
                        Console.Error.WriteLine("the program did not connect to the command pipe");
                        if (!program.HasExited)
                            program.Kill();
                        return 1;
                    }
                    using (var script = File.OpenText(args[1]))
                        host.RunScript(script);
                    if (!program.WaitForExit(30000))
                    {
                        Console.Error.WriteLine("the program did not end");
                        program.Kill();
                        return 1;
                    }
                    Console.WriteLine("the program ended, exit code {0}", program.ExitCode);
                    return program.ExitCode;
                }
            }
        }
    }
}
