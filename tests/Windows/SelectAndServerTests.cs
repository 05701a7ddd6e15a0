/*
 * Tests how the select dialog strips LOAD statements in front of a script, and how Server reads
 * the command line into an execution mode, named arguments and a pipe name.
 */
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common;
using Garvovex.Connectors.SDK.Common.Windows.Select;
using Xunit;

namespace Tests.Windows
{
    public class SelectAndServerTests
    {
        /// <summary>
        /// LOAD statements are stripped up to the first other statement, and surrounding whitespace
        /// is trimmed. A script made only of LOAD keeps it, with or without a semicolon. Lowercase
        /// "load" is left in place.
        /// </summary>
        [Theory]
        [InlineData("LOAD a, b; SELECT a, b FROM t", "SELECT a, b FROM t")]
        [InlineData("  LOAD a;\r\nLOAD a; SQL SELECT a FROM t;  ", "SQL SELECT a FROM t;")]
        [InlineData("LOAD a FROM t;", "LOAD a FROM t;")]
        [InlineData("LOAD a FROM t", "LOAD a FROM t")]
        [InlineData("load a; SELECT a FROM t", "load a; SELECT a FROM t")]
        public void Select_dialog_strips_preceding_loads(string script, string expected)
        {
            Assert.Equal(expected, SelectDialogViewModel.StripLoadStatement(script));
        }

        /// <summary>
        /// The pipe name is the second argument whenever there is one, so "-mode x" gives "x". An
        /// unknown mode and a single "/interactive=1" both give AppClient, and a "-" or "/" prefix
        /// names an argument.
        /// </summary>
        [Theory]
        [InlineData(new string[0], ExecutionMode.Interactive, null, null)]
        [InlineData(new[] { "0", "pipe1" }, ExecutionMode.AppClient, "pipe1", null)]
        [InlineData(new[] { "/?" }, ExecutionMode.Help, null, null)]
        [InlineData(new[] { "-mode", "interactive", "/metadata", "x" }, ExecutionMode.Interactive, "interactive", "metadata=x")]
        [InlineData(new[] { "-mode", "Service", "-connectstring", "c", "-selectstring", "s" }, ExecutionMode.Service, "Service", "connectstring=c")]
        [InlineData(new[] { "/mode", "autotest", "/inputfile", "in.xml" }, ExecutionMode.AutoTest, "autotest", "inputfile=in.xml")]
        [InlineData(new[] { "-mode", "grpc" }, ExecutionMode.Grpc, "grpc", null)]
        [InlineData(new[] { "-mode", "nonsense" }, ExecutionMode.AppClient, "nonsense", null)]
        [InlineData(new[] { "/interactive=1" }, ExecutionMode.AppClient, null, null)]
        public void Command_line_gives_mode_named_arguments_and_pipe(string[] args, ExecutionMode mode, string pipeName, string namedArgument)
        {
            Assert.Equal(mode, Server.GetExecutionInfo(args, out Dictionary<string, string> named));
            Assert.Equal(pipeName, Server.GetPipeName(args));
            if (namedArgument != null)
            {
                var parts = namedArgument.Split('=');
                Assert.Equal(parts[1], named[parts[0]]);
            }
        }
    }
}
