/*
 * Sets up a named log4net logger that writes to a single file and leaves the message format and
 * the Log method to subclasses. Configure must run first: it sets the log name that GetLog uses,
 * creates the directory and file appender, and attaches the appender to that named logger. After
 * that, each Log call in a subclass goes through GetLog() to the same logger. Shutdown closes
 * log4net for the whole process.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using IxroRa.Qvx.QvxLibrary;
using IxroRa.Qvx.QvxLibrary.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garvovex.Connectors.SDK.Common.Logging
{
    /// <summary>Base class for Dependency injection and IoC resolution</summary>
    public abstract class BaseLogger : ILogger
    {
        /// <summary>
        /// Appended after a dot to the log name to build the file name.
        /// </summary>
        private static readonly string _fileExtension = "log";

        private string _logName = null;

        /// <summary>
        /// Matches IxroRa.Qvx.QvxLibrary.Logging.ILogger.Log.
        /// </summary>
        public abstract void Log(Type type, IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel level, string message,
            Exception exception, IDictionary<string, string> additionalInfo = null);

        /// <param name="level">Threshold level any message below this level will not be logged.</param>
        public void Configure(string logName, string logDirectory, IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel level)
        {
            DebugHelper.Assert(_logName == null, "Configure should only be called once!");

            _logName = logName;

            Directory.CreateDirectory(logDirectory);

            FileAppender fileAppender = new FileAppender();
            fileAppender.Name = "FileAppender";
            // For example, a log name of "Conn" and a directory of "C:\Logs" give
            // "C:\Logs\Conn.log".
            fileAppender.File = Path.Combine(logDirectory, $"{_logName}.{_fileExtension}");
            // Keeps an existing file and adds to it instead of truncating it on each start.
            fileAppender.AppendToFile = true;

            // GetLayout is the subclass hook that chooses the line format, such as the
            // PatternLayout from DefaultLogger.
            LayoutSkeleton layout = GetLayout();
            fileAppender.Layout = layout;
            // Passing false to UTF8Encoding means no byte order mark is written at the start of
            // the file.
            fileAppender.Encoding = new UTF8Encoding(false);
            // The appender drops any event below the mapped level. For example, Warn lets Warn,
            // Error and Fatal through but discards Info and Debug.
            fileAppender.Threshold = MapToLog4netLevel(level);

            // log4net applies these settings only when ActivateOptions runs. The layout is
            // activated before the appender that uses it.
            layout.ActivateOptions();
            fileAppender.ActivateOptions();

            // BasicConfigurator also attaches this appender to the root logger of the default
            // repository.
            BasicConfigurator.Configure(fileAppender);

            Logger logger = (Logger)GetLog().Logger;
            // The root logger already has the same appender. Without turning off additivity, each
            // event from the named logger would also go up to the root and be written to the file
            // twice.
            logger.Additivity = false;
            (logger as log4net.Core.IAppenderAttachable).AddAppender(fileAppender);

            // This goes through the subclass Log at Debug level, so it is written only when the
            // threshold is Debug.
            DebugLog($"Logger '{_logName}' configuration complete.");
        }

        /// <summary>
        /// log4net returns the same logger instance for the same name, so this reaches the appender
        /// attached in Configure.
        /// </summary>
        protected ILog GetLog() => LogManager.GetLogger(_logName);

        /// <summary>
        /// Trims the text and turns inner spaces into underscores, so " my key " becomes "my_key".
        /// Null stays null.
        /// </summary>
        protected static string Tidy(string s) => s?.Trim().Replace(" ", "_");

        protected abstract LayoutSkeleton GetLayout();

        protected static log4net.Core.Level MapToLog4netLevel(IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel level)
        {
            switch (level)
            {
                case IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Debug: return log4net.Core.Level.Debug;
                case IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Info:  return log4net.Core.Level.Info;
                case IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Warn:  return log4net.Core.Level.Warn;
                case IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Error: return log4net.Core.Level.Error;
                case IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Fatal: return log4net.Core.Level.Fatal;
                default:
                    // Any value not listed above falls back to Info instead of throwing.
                    DebugHelper.Fail($"Unexpected LoggingLevel '{level}', using Info.");
                    return log4net.Core.Level.Info;
            }
        }

        /// <summary>
        /// See http://logging.apache.org/log4net/release/manual/configuration.html
        /// The repository shutdown method will not be needed if the appender is shutdown when you call BasicConfiguration or similar.
        /// </summary>
        public void Shutdown()
        {
            DebugLog($"About to shutdown logger '{_logName}'.");
            // LogManager.Shutdown closes the appenders of every logger in the process, so the
            // debug line above must be written first.
            LogManager.Shutdown();
        }

        private void DebugLog(string message)
        {
            // Tags the internal messages. DefaultLogger renders this as "Source=Logging
            // Message=...".
            Dictionary<string, string> additionalInfo = new Dictionary<string, string>()
            {
                { "Source", "Logging" }
            };

            Log(typeof(BaseLogger), IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Debug, message, null, additionalInfo);
        }
    }
}
