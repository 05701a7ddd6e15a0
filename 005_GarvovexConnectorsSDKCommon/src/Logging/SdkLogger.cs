/*
 * A process-wide static facade that sends SDK messages to up to two sinks. One is an ILogger,
 * which also gets context from AdditionalInfoHelper. The other is a log4net ILog, which gets only
 * the message and exception. Each level method writes to every sink that has been configured, and
 * does nothing if none has. The overloads without an EngineCallContext pass
 * EngineCallContext.UnavailableEngineCallContext.
 */
using log4net;
using IxroRa.Qvx.QvxLibrary;
using IxroRa.Qvx.QvxLibrary.Logging;
using System;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Logging
{
    public static class SdkLogger
    {
        /// <summary>
        /// Passed as the source to AdditionalInfoHelper for each ILogger call.
        /// </summary>
        private static string _source = "SDK";
        private static ILogger _logger;
        private static ILog _log;
        /// <summary>
        /// Shared by both Configure overloads, so the last call sets the value used everywhere.
        /// </summary>
        private static string _pipeName;
        /// <summary>
        /// Once cleared by TurnOffConfigureCheckForTest, it stays off for the life of the process,
        /// and Configure may then replace either sink.
        /// </summary>
        private static bool _configureCheck = true;

        public static void TurnOffConfigureCheckForTest()
        {
            _configureCheck = false;
        }

        public static void Configure(ILogger logger, string pipeName, bool isTestRun = false)
        {
            // Each overload checks only its own sink. For example, Configure(logger, "p1")
            // followed by Configure(log, "p2") does not throw, both sinks stay active, and the
            // pipe name becomes "p2".
            if (_configureCheck && _logger != null && !isTestRun)
            {
                throw new InvalidOperationException("Configure called more than once!");
            }

            _logger = logger;
            _pipeName = pipeName;
        }

        public static void Configure(ILog log, string pipeName, bool isTestRun = false)
        {
            if (_configureCheck &&  _log != null && !isTestRun)
            {
                throw new InvalidOperationException("Configure called more than once!");
            }

            _log = log;
            _pipeName = pipeName;
        }

        public static void Info(string message)
        {
            Info(message, EngineCallContext.UnavailableEngineCallContext);
        }

        /// <summary>
        /// Only Info accepts custom log properties. They are passed only to the ILogger sink.
        /// </summary>
        public static void Info(string message, EngineCallContext engineCallContext, IDictionary<string, string> customLogProperties = null)
        {
            if (_log != null)
            {
                // The ILog sink gets the bare message, without the pipe name, source or call
                // context.
                _log.Info(message);
            }

            if (_logger != null)
            {
                _logger.Log(typeof(SdkLogger), IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Info, message, null,
                    AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext, customLogProperties));

            }
        }

        public static void Fatal(string message, Exception ex = null)
        {
            Fatal(message, EngineCallContext.UnavailableEngineCallContext, ex);
        }

        /// <summary>
        /// Both sinks receive the exception. Error below works the same way.
        /// </summary>
        public static void Fatal(string message, EngineCallContext engineCallContext, Exception ex = null)
        {
            if (_log != null)
            {
                _log.Fatal(message, ex);
            }

            if (_logger != null)
            {
                _logger.Log(typeof(SdkLogger), IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Fatal, message, ex,
                    AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext));

            }
        }

        public static void Error(string message, Exception ex = null)
        {
            Error(message, EngineCallContext.UnavailableEngineCallContext, ex);
        }

        public static void Error(string message, EngineCallContext engineCallContext, Exception ex = null)
        {
            if (_log != null)
            {
                _log.Error(message, ex);
            }

            if (_logger != null)
            {
                _logger.Log(typeof(SdkLogger), IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Error, message, ex,
                    AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext));

            }
        }

        public static void Warn(string message)
        {
            Warn(message, EngineCallContext.UnavailableEngineCallContext);
        }

        /// <summary>
        /// Warn and Debug carry no exception to either sink.
        /// </summary>
        public static void Warn(string message, EngineCallContext engineCallContext)
        {
            if (_log != null)
            {
                _log.Warn(message);
            }

            if (_logger != null)
            {
                _logger.Log(typeof(SdkLogger), IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Warn, message, null,
                    AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext));

            }
        }

        public static void Debug(string message)
        {
            Debug(message, EngineCallContext.UnavailableEngineCallContext);
        }

        public static void Debug(string message, EngineCallContext engineCallContext)
        {
            if (_log != null)
            {
                _log.Debug(message);
            }

            if (_logger != null)
            {
                _logger.Log(typeof(SdkLogger), IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel.Debug, message, null,
                    AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext));

            }
        }
    }
}
