/*
 * Builds the folder path for connector logs according to the execution mode, turns a configured
 * level name into a log4net Level, and renders QVX requests and replies as one-line text for
 * logging. GetLogDirectory takes its base folder from the entry assembly, the executing assembly
 * or the current directory, depending on the mode. Every branch that returns ends the path in a
 * Log folder, and an unlisted mode throws. GetLevel matches level names without regard to case.
 * The two Format overloads share no state and include only the parts of a message that are
 * present.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net.Core;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.logging
{
    public static class SdkLogHelper
    {
        /// <summary>
        /// Only computes the path; no folder is created or checked here.
        /// </summary>
        public static string GetLogDirectory(ExecutionMode executionMode)
        {
            switch (executionMode)
            {
                case ExecutionMode.AppClient:
                {
                    // Example of directory for AppClient
                    // C:\ProgramData\LanriNix\Custom Data\Garvovex.Connector.REST.API.Client\Log     
                    // Example of directory for Desktop
                    // C:\ProgramData\LanriNix\Custom Data\Garvovex.Connector.REST\Log  

                    var assembly = Assembly.GetEntryAssembly();
                    // Location is the full file path of the entry assembly, so GetDirectoryName
                    // yields the folder that holds the executable.
                    var assemblyPath = Path.GetDirectoryName(assembly.Location);
                    // The path is split on backslashes only, so it is read as a Windows path.
                    var allElements = assemblyPath.Split('\\');
                    var elements = new System.Collections.Generic.List<string>();
                    elements.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                    // Segments 3 to 5 of the entry assembly folder are copied under the common
                    // application data folder, e.g. C:\a\b\X\Y\Z gives ProgramData\X\Y\Z\Log; a
                    // shorter path gives the segments it has.
                    elements.AddRange(allElements.Skip(3).Take(3));
                    elements.Add("Log");
                    return Path.Combine(elements.ToArray());
                }
                case ExecutionMode.Interactive:
                case ExecutionMode.Service:
                {
                    //  Return the folder that Garvovex Sense or IxroRa Desktop wants, which
                    //  should be %ProgramData%\GarvovexTech ...

                    var assembly = Assembly.GetEntryAssembly();
                    var elements = new System.Collections.Generic.List<string>();
                    elements.Add(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                    // The folder is named after the entry assembly file without its extension,
                    // e.g. an entry file Foo.exe gives CommonApplicationData\LanriNix\Custom
                    // Data\Foo\Log.
                    elements.Add("LanriNix");
                    elements.Add("Custom Data");
                    elements.Add(Path.GetFileNameWithoutExtension(assembly.Location)); //  solution name
                    elements.Add("Log");
                    return Path.Combine(elements.ToArray());
                }
                case ExecutionMode.AutoTest:
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    // CodeBase is a URI string, so it is turned into a local file path before the
                    // directory is taken; the log folder sits beside the assembly that contains
                    // this code.
                    var assemblyFile = new Uri(assembly.CodeBase).LocalPath;
                    var assemblyDirectory = Path.GetDirectoryName(assemblyFile);
                    return Path.Combine(assemblyDirectory, "Log");
                }
                case ExecutionMode.Help:
                {
                    // Resolved against the process working directory at the moment of the call, so
                    // the result follows any later change of that directory.
                    return Path.Combine(Environment.CurrentDirectory, "Log");
                }
                default:
                {
                    // Any ExecutionMode value not handled above ends here, including values
                    // outside the named members.
                    throw new NotImplementedException(
                        string.Format("Unexpected ExecutionMode '{0}'", executionMode));
                }
            }
        }

        /// <summary>
        /// Convert the level string in the configuration into a Level object.
        /// </summary>
        /// <param name="levelString"> See https://logging.apache.org/log4net/release/sdk/log4net.Core.Level.html </param>
        /// <returns> the appropriate Level object per the configuration string </returns>
        public static Level GetLevel(string levelString)
        {
            Level result;
            // Null, empty or whitespace-only text gives All, so everything is logged when no level
            // is configured.
            if (string.IsNullOrWhiteSpace(levelString))
            {
                result = Level.All;
            }
            else
            {
                // Upper-casing with the invariant culture makes matching case-insensitive and
                // independent of the current culture, e.g. "warn" and "Warn" both give Warn.
                switch (levelString.ToUpperInvariant())
                {
                    case "ALL":
                        result = Level.All;
                        break;
                    case "DEBUG":
                    // TRACE has no separate mapping here and is treated as Debug.
                    case "TRACE":
                        result = Level.Debug;
                        break;
                    case "INFO":
                        result = Level.Info;
                        break;
                    case "WARN":
                        result = Level.Warn;
                        break;
                    case "ERROR":
                        result = Level.Error;
                        break;
                    case "FATAL":
                        result = Level.Fatal;
                        break;
                    case "OFF":
                        result = Level.Off;
                        break;
                    default:
                        // Any other text throws, including names with surrounding spaces such as "
                        // INFO", since the input is not trimmed.
                        throw new Exception(
                            string.Format("Invalid logging level specified in configuration: '{0}'", levelString));
                }
            }
            return result;
        }

        /// <summary>
        /// Command is always written, while Parameters and Options appear only when non-null; e.g.
        /// command X with parameters a and b and no options gives QvxRequest {Command=X,
        /// Parameters=[a,b]}.
        /// </summary>
        internal static string Format(QvxRequest request)
        {
            var items = new System.Collections.Generic.List<string>();
            items.Add(string.Format("Command={0}", request.Command));
            if (request.Parameters != null)
            {
                items.Add(string.Format("Parameters=[{0}]", string.Join(",", request.Parameters)));
            }
            if (request.Options != null)
            {
                // The doubled braces are string.Format escapes that produce literal braces around
                // the option list.
                items.Add(string.Format("Options={{AllowPrompt={0}, AutoCommit={1}, ConnectTimeoutSec={2}, IsEmpty={3}, LoginTimeoutSec={4}, Provider={5}, ReadOnly={6}}}", 
                    request.Options.AllowPrompt, 
                    request.Options.AutoCommit, 
                    request.Options.ConnectTimeoutSec, 
                    request.Options.IsEmpty, 
                    request.Options.LoginTimeoutSec, 
                    request.Options.Provider, 
                    request.Options.ReadOnly));
            }
            return string.Format("QvxRequest {{{0}}}", string.Join(", ", items));
        }

        /// <summary>
        /// Result is always written, OutputValues only when non-null, and ErrorMessage only when it
        /// holds non-whitespace text; e.g. a reply with result R, no output values and an empty
        /// message gives QvxReply {Result=R}.
        /// </summary>
        internal static string Format(QvxReply reply)
        {
            var items = new System.Collections.Generic.List<string>();
            items.Add(string.Format("Result={0}", reply.Result));
            if (reply.OutputValues != null)
            {
                items.Add(string.Format("OutputValues=[{0}]", string.Join(",", reply.OutputValues)));
            }
            if (!string.IsNullOrWhiteSpace(reply.ErrorMessage))
            {
                items.Add(string.Format("ErrorMessage={0}", reply.ErrorMessage));
            }
            return string.Format("QvxReply {{{0}}}", string.Join(", ", items));
        }
    }
}
