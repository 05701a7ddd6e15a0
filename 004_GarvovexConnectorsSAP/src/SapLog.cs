/*
 * Holds one process-wide logger wrapper, created lazily with double-checked locking, and forwards
 * messages to log4net at a chosen level. The log argument matters only on the first GetInstance
 * call; later calls return the existing instance and ignore it. GetDirectory reports the folder of
 * the first file appender in the logger's repository.
 */
using log4net;
using log4net.Appender;
using System.IO;
using System.Linq;

namespace Garvovex.Connectors.SAP
{
    internal sealed class SapLog
    {
        private static readonly object Padlock = new object();
        private static SapLog _instance;

        private SapLog(object log = null)
        {
            // Any ILog is used; anything else falls back to the named logger.
            if (log is ILog)
            {
                Log = log as ILog;
            }
            else
            {
                Log = LogManager.GetLogger("Log");
            }
        }

        public ILog Log { get; private set; }

        internal enum Category
        {
            Info,
            Warn,
            Error,
            Fatal,
            Debug
        }

        public static SapLog GetInstance(object log = null)
        {
            // The unlocked check is the fast path; the second check under Padlock stops two
            // threads from both constructing an instance.
            if (_instance != null) return _instance;

            lock (Padlock)
            {
                if (_instance == null)
                {
                    _instance = new SapLog(log);
                }
            }
            return _instance;
        }

        public string GetDirectory()
        {
            if (Log.Logger.Repository.GetAppenders().OfType<FileAppender>().FirstOrDefault() != null)
            {
                return (Path.GetDirectoryName(Log.Logger.Repository.GetAppenders().OfType<FileAppender>().FirstOrDefault().File));
            }
            else
            {
                // Empty string when the repository has no file appender.
                return (string.Empty);
            }

        }

        /// <summary>
        /// A category outside the enum values writes nothing.
        /// </summary>
        public void Write(string message, Category category = Category.Info)
        {
            switch (category)
            {
                case Category.Info:
                    Log.Info(message);
                    break;
                case Category.Warn:
                    Log.Warn(message);
                    break;
                case Category.Error:
                    Log.Error(message);
                    break;
                case Category.Fatal:
                    Log.Fatal(message);
                    break;
                case Category.Debug:
                    Log.Debug(message);
                    break;
            }
        }
    }
}
