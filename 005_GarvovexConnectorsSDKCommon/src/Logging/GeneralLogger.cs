/*
 * Gives a small program a named log4net logger that writes to a file rolled by date. Create builds
 * the instance and runs the private Configure, which sets the log name and attaches a
 * RollingFileAppender. Every other member looks up the named logger again and passes the call
 * through to it unchanged.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using System;
using Appender = log4net.Appender;
using IO = System.IO;

namespace Garvovex.Connectors.SDK.Common.Logging
{
    /// <summary>
    /// This general purpose logger is typically for small apps, .exe's, etc. Typicially not endpoint SDK's.
    /// </summary>
    public class GeneralLogger : ILogger
    {
        private readonly string _fileExtension = "log";
        /// <summary>
        /// Set by Configure. GetLog uses it as the logger name, so every forwarding member depends
        /// on it.
        /// </summary>
        private string _logName = null;

        /// <param name="level">Threshold level any message below this level will not be logged.</param>
        private void Configure(string logName, string logDirectory, log4net.Core.Level level)
        {
            _logName = logName;

            IO.Directory.CreateDirectory(logDirectory);

            string logFile = IO.Path.Combine(logDirectory, $"{_logName}.{_fileExtension}");

            // log4net returns this same instance again later, so the appender added at the end of
            // Configure reaches the logger used by Log.
            var appenderAttachableLogger = (GetLog().Logger as IAppenderAttachable);

            //
            // Add file rolling appender
            RollingFileAppender fileAppender = new RollingFileAppender();
            fileAppender.Name = "RollingFileAppender";
            fileAppender.File = logFile;
            // With date rolling, a new file starts whenever the DatePattern text changes. This
            // pattern has day precision, so that happens at most once a day.
            fileAppender.RollingStyle = RollingFileAppender.RollingMode.Date;
            fileAppender.DatePattern = "_yyyy-MM-dd.log";
            fileAppender.MaxSizeRollBackups = 30;
            fileAppender.AppendToFile = true;
            fileAppender.PreserveLogFileNameExtension = true;

            var layout = new PatternLayout("%date{dd MMM yyyy HH:mm:ss,fff} [%thread] - %level - %message%newline");
            fileAppender.Layout = layout;
            // The threshold takes a log4net Level directly, with no mapping step as in BaseLogger.
            fileAppender.Threshold = level;

            layout.ActivateOptions();
            fileAppender.ActivateOptions();

            BasicConfigurator.Configure(fileAppender);

            ((Logger)GetLog().Logger).Additivity = false;
            appenderAttachableLogger.AddAppender(fileAppender);
        }

        /// <summary>
        /// Sets the log name and attaches the appender before the instance is returned, so the
        /// forwarding members have a logger to reach.
        /// </summary>
        public static GeneralLogger Create(string logName, string logDirectory, log4net.Core.Level level)
        {
            GeneralLogger fileLogger = new GeneralLogger();
            fileLogger.Configure(logName, logDirectory, level);

            return fileLogger;
        }

        private ILog GetLog() => LogManager.GetLogger(_logName);

        /// <summary>
        /// The caller type marks the stack boundary log4net uses to find the calling location.
        /// </summary>
        public void Log(Type callerStackBoundaryDeclaringType, Level level, object message, Exception exception)
        {
            GetLog().Logger.Log(callerStackBoundaryDeclaringType, level, message, exception);
        }

        public void Log(LoggingEvent logEvent)
        {
            GetLog().Logger.Log(logEvent);
        }

        public bool IsEnabledFor(Level level)
        {
            return GetLog().Logger.IsEnabledFor(level);
        }

        public string Name => GetLog().Logger.Name;

        public ILoggerRepository Repository => GetLog().Logger.Repository;
    }
}
