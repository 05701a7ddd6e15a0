/*
 * Formats each event as one line in the file set up by BaseLogger. The line holds the timestamp,
 * thread and level, then the additional info as key=value pairs, then the message.
 */
using log4net.Layout;
using log4net.Repository.Hierarchy;
using IxroRa.Qvx.QvxLibrary.Logging;
using System;
using System.Collections.Generic;
using System.Text;

namespace Garvovex.Connectors.SDK.Common.Logging
{
    public class DefaultLogger : BaseLogger
    {
        /// <summary>
        ///  set PatternLayout and ConversionPattern of the log, set the timestamp patten of the log
        /// </summary>
        protected override LayoutSkeleton GetLayout()
        {
            // The timestamp shows the day, abbreviated month, year and a 24-hour time with
            // milliseconds. The thread name or id goes in brackets.
            return new PatternLayout("%date{dd MMM yyyy HH:mm:ss,fff} [%thread] - %level - %message%newline");
        }
        
        public override void Log(Type type, IxroRa.Qvx.QvxLibrary.Logging.LoggingLevel level, string message, Exception exception,
            IDictionary<string, string> additionalInfo = null)
        {
            StringBuilder messageBuilder = new StringBuilder();

            if (additionalInfo != null)
            {
                foreach (KeyValuePair<string, string> additionalInfoItem in additionalInfo)
                {
                    // Entries with a blank key are skipped. For example, {"Source":"Logging"} with
                    // the message "hi" gives "Source=Logging Message=hi".
                    if (!String.IsNullOrWhiteSpace(additionalInfoItem.Key))
                    {
                        messageBuilder.Append(Tidy(additionalInfoItem.Key));
                        messageBuilder.Append("=");
                        messageBuilder.Append(Tidy(additionalInfoItem.Value));
                        messageBuilder.Append(" ");
                    }
                }
            }

            messageBuilder.Append("Message=");
            messageBuilder.Append(message);

            // The StringBuilder is passed as the message object, and log4net renders it through
            // ToString.
            GetLog().Logger.Log(type, BaseLogger.MapToLog4netLevel(level), messageBuilder, exception);
        }
    }
}
