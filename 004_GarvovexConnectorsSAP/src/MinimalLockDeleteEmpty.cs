using System.IO;
using log4net.Appender;

namespace Garvovex.Connectors.SAP
{
    public class MinimalLockDeleteEmpty : FileAppender.MinimalLock
    {
        /// <summary>
        /// Releases the write lock
        /// </summary>
        /// <remarks>
        /// Unlocks the open file.
        /// </remarks>
        public override void ReleaseLock()
        {
            // Have the base lock perform it's duty.
            base.ReleaseLock();
            // Runs after the base release so the size reflects everything flushed; a file that
            // received no output is deleted instead of left behind empty.
            var newFile = new FileInfo(CurrentAppender.File);
            if (newFile.Exists && newFile.Length <= 0)
            {
                newFile.Delete();
            }
        }
    }
}
