using IxroRa.Qvx.QvxLibrary;
using log4net;

namespace Garvovex.Connectors.SDK.Common
{
    /// <summary>
    /// Hands out the SDK's log4net logger and keeps the engine call context of the request in
    /// progress in the log4net logical thread context, where appender layouts can read it.
    /// </summary>
    public static class LoggingService
    {
        private const string LoggerName = "Garvovex.Connectors.SDK";

        /// <summary>
        /// Returns the SDK's log4net logger.
        /// </summary>
        public static ILog GetLog()
        {
            return LogManager.GetLogger(typeof(LoggingService).Assembly, LoggerName);
        }

        /// <summary>
        /// Keeps the ids of the engine call context for the log lines that follow on this thread.
        /// </summary>
        public static void SetEngineContext(EngineCallContext engineCallContext)
        {
            var properties = LogicalThreadContext.Properties;
            properties["AppId"] = engineCallContext?.AppId;
            properties["ReloadId"] = engineCallContext?.ReloadId;
            properties["TenantId"] = engineCallContext?.TenantId;
            properties["UserId"] = engineCallContext?.UserId;
            properties["EngineSessionId"] = engineCallContext?.EngineSessionId;
            properties["RequestGuid"] = engineCallContext?.RequestGuid;
        }
    }
}
