/*
 * Defines the logging levels and the ILogger sink, and a static facade whose overloads all feed
 * one private Log method. Log gives the logger the level, message and exception, plus additional
 * info built from the pipe name, the source and the call context. Configure sets the shared logger
 * and pipe name.
 */
using System;
using System.Collections.Generic;

namespace IxroRa.Qvx.QvxLibrary.Logging
{
    /// <summary>
    /// Severity rises from Debug to Fatal.
    /// </summary>
    public enum LoggingLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    public interface ILogger
    {
        void Log(Type type, LoggingLevel level, string message, Exception exception, IDictionary<string, string> additionalInfo = null);
    }

    /// <summary>
    /// The library's logging facade: each entry goes to the configured ILogger with the pipe name and the
    /// call's context; with no logger configured every call does nothing.
    /// </summary>
    public static class QvxLogger
    {
        /// <summary>
        /// Passed into every entry's additional info as its source.
        /// </summary>
        private const string Source = "QvxLibrary";
        /// <summary>
        /// Both fields are static, so one Configure call applies to every caller in the process,
        /// and a later call replaces both.
        /// </summary>
        private static ILogger _logger;
        private static string _pipeName;

        public static void Configure(ILogger logger, string pipeName)
        {
            _logger = logger;
            _pipeName = pipeName;
        }

        /// <summary>
        /// Overloads without a context pass null, which Log replaces with
        /// UnavailableEngineCallContext, so the entry carries the NA ids.
        /// </summary>
        public static void Debug(string message) => Log(LoggingLevel.Debug, message, null, null, null);
        public static void Debug(string message, EngineCallContext engineCallContext) => Log(LoggingLevel.Debug, message, engineCallContext, null, null);
        public static void Debug(string message, EngineCallContext engineCallContext, IDictionary<string, string> customLogProperties) => Log(LoggingLevel.Debug, message, engineCallContext, null, customLogProperties);

        public static void Info(string message) => Log(LoggingLevel.Info, message, null, null, null);
        public static void Info(string message, EngineCallContext engineCallContext) => Log(LoggingLevel.Info, message, engineCallContext, null, null);
        public static void Info(string message, EngineCallContext engineCallContext, IDictionary<string, string> customLogProperties) => Log(LoggingLevel.Info, message, engineCallContext, null, customLogProperties);

        public static void Warn(string message) => Log(LoggingLevel.Warn, message, null, null, null);
        public static void Warn(string message, EngineCallContext engineCallContext) => Log(LoggingLevel.Warn, message, engineCallContext, null, null);

        public static void Error(string message) => Log(LoggingLevel.Error, message, null, null, null);
        /// <summary>
        /// Logs the exception but no call context.
        /// </summary>
        public static void Error(string message, Exception exception) => Log(LoggingLevel.Error, message, null, exception, null);
        public static void Error(string message, EngineCallContext engineCallContext) => Log(LoggingLevel.Error, message, engineCallContext, null, null);
        public static void Error(string message, EngineCallContext engineCallContext, Exception exception) => Log(LoggingLevel.Error, message, engineCallContext, exception, null);
        public static void Error(string message, EngineCallContext engineCallContext, Exception exception, IDictionary<string, string> customLogProperties) => Log(LoggingLevel.Error, message, engineCallContext, exception, customLogProperties);

        private static void Log(LoggingLevel level, string message, EngineCallContext engineCallContext, Exception exception, IDictionary<string, string> customLogProperties)
        {
            // Read once into a local, so a concurrent Configure cannot change the logger between
            // the null check and the call.
            var logger = _logger;
            if (logger == null)
                return;
            // Every entry is logged with the type QvxLogger, whatever the calling class.
            logger.Log(typeof(QvxLogger), level, message, exception,
                AdditionalInfoHelper.GetAdditionalInfo(_pipeName, Source, engineCallContext ?? EngineCallContext.UnavailableEngineCallContext, customLogProperties));
        }
    }
}
