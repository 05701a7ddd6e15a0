/*
 * Works out where connector logs go for each execution mode, and turns QvxRequest and QvxReply
 * into one-line text for log messages.
 */
using Garvovex.Connectors.SDK.Common.Logging;
using IxroRa.Qvx.QvxLibrary;
using IxroRa.Qvx.QvxLibrary.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Garvovex.Connectors.SDK.Common.Logging
{
    public static class SdkLogHelper
    {
        /// <summary>
        /// Each connector implements it's own IoC hook, the GetLogger(string logName, string logDirectory, LoggingLevel level) method should used the logDirectory parameter passed.
        /// </summary>
        /// <param name="executionMode"></param>
        public static string GetLogDirectory(ExecutionMode executionMode)
        {
            switch (executionMode)
            {
                case ExecutionMode.Grpc:
                    // Uses the entry executable's file name without extension, so each host
                    // process gets its own folder under LocalApplicationData\Garvovex.
                    string entryAssemblyName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvovex", entryAssemblyName, "Log");
                case ExecutionMode.AppClient:
                    Assembly exeAssembly = Assembly.GetEntryAssembly();
                    // The directory is split on backslashes. For "C:\Program Files\Common
                    // Files\A\B\C" this gives six segments, and segment 3 is "A".
                    string[] parentFolders = Path.GetDirectoryName(exeAssembly.Location).Split('\\');
                    // The organization folder is "LanriNix" only when the exe sits under Common
                    // Program Files, at least six folders deep, with that name as the fourth
                    // segment. Otherwise it is "Garvovex".
                    string organization = exeAssembly.Location.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles)) && parentFolders.Length > 5 && parentFolders[3] == "LanriNix" ? "LanriNix" : "Garvovex";
                    string exeAssemblyName = Path.GetFileNameWithoutExtension(exeAssembly.Location);
                    // This builds CommonApplicationData, then the organization folder, "Custom
                    // Data", the exe name and "Log".
                    return Path.Combine(new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), organization, "Custom Data", exeAssemblyName, "Log" }.ToArray());
                case ExecutionMode.Interactive:
                    // This follows the process working directory, which need not be the
                    // executable's folder. The same applies to the Service and Help modes.
                    return Path.Combine(Environment.CurrentDirectory, "Log");
                case ExecutionMode.Service:
                    return Path.Combine(Environment.CurrentDirectory, "Log");
                case ExecutionMode.AutoTest:
                    // CodeBase is a file URI, and Uri.LocalPath turns it into a file system path.
                    // This uses the folder of the assembly running this code, not the entry
                    // executable.
                    return Path.Combine(Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "Log");
                case ExecutionMode.Help:
                    return Path.Combine(Environment.CurrentDirectory, "Log");
                default:
                    // Any mode not listed above throws instead of picking a default folder.
                    throw new NotImplementedException($"Unexpected ExecutionMode '{executionMode}'");
            }
        }

        internal static string Format(QvxRequest request)
        {
            List<string> optionsAndValues = new List<string>();
            optionsAndValues.Add($"Command={request.Command}");

            if (request.Options != null)
            {
                // The doubled braces produce literal braces, giving "Options={AllowPrompt=...,
                // ..., ReadOnly=...}". The Options part is left out when Options is null.
                optionsAndValues.Add($"Options={{AllowPrompt={request.Options.AllowPrompt}, AutoCommit={request.Options.AutoCommit}, ConnectTimeoutSec={request.Options.ConnectTimeoutSec}, IsEmpty={request.Options.IsEmpty}, LoginTimeoutSec={request.Options.LoginTimeoutSec}, Provider={request.Options.Provider}, ReadOnly={request.Options.ReadOnly}}}");
            }

            // The result looks like "QvxRequest {Command=X, Options={...}}".
            return $"QvxRequest {{{String.Join(", ", optionsAndValues)}}}";
        }

        internal static string Format(QvxReply reply)
        {
            List<string> optionsAndValues = new List<string>();
            optionsAndValues.Add($"Result={reply.Result}");

            // The error text is added only when it is not blank. For example, "QvxReply
            // {Result=R}" becomes "QvxReply {Result=R, ErrorMessage=E}".
            if (!String.IsNullOrWhiteSpace(reply.ErrorMessage))
            {
                optionsAndValues.Add($"ErrorMessage={reply.ErrorMessage}");
            }

            return $"QvxReply {{{String.Join(", ", optionsAndValues)}}}";
        }
    }
}
