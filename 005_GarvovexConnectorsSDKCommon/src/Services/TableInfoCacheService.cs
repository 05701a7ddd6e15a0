/*
 * Keeps one TableInfoCache per session in memory and persists each one to a file under the
 * application data folder. GetCache returns the in-memory cache, loading it from that session's
 * file on first use or creating an empty one. SaveCurrentState writes a session's cache back to
 * its file. At most every 12 hours a save also triggers Cleanup, which deletes cache files not
 * written for a day and drops their sessions from memory. File errors during save or load are
 * logged and do not reach the caller.
 */
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Utilities;
using IxroRa.Qvx.QvxLibrary;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace Garvovex.Connectors.SDK.Common.Services
{
    public class TableInfoCacheService
    {
        /// <summary>
        /// Session id to cache. A session enters on first GetCache and leaves through Cleanup or
        /// ClearInternalCache; its file on disk remains after ClearInternalCache.
        /// </summary>
        private ConcurrentDictionary<string, TableInfoCache> tableInfoCacheDictionary;
        private DateTime lastCleanupDate;
        private const string TableInfoFileNameStart = "tableinfo_";
        public bool CachingEnabled { get; set; } = true;

        public TableInfoCacheService()
        {
            this.tableInfoCacheDictionary = new ConcurrentDictionary<string, TableInfoCache>();
            this.lastCleanupDate = DateTime.UtcNow;
        }

        public void ClearInternalCache()
        {
            this.tableInfoCacheDictionary.Clear();
        }

        public TableInfoCache GetCache(string sessionId)
        {
            // When caching is off, every call returns a new, unstored disabled cache whose lookups
            // and updates throw.
            if (!this.CachingEnabled)
            {
                return new TableInfoCache(CachingEnabled);
            }

            TableInfoCache tableInfoCache = this.tableInfoCacheDictionary.GetOrAdd(sessionId, d =>
              {
                  // Runs only when the session is not already in memory. A missing, unreadable or
                  // corrupt file yields a fresh empty cache.
                  var tic = Deserialize(d) ?? new TableInfoCache();
                  // Restores the session id, because that field is not serialized.
                  tic.sessionId = d;
                  return tic;
              });

            SdkLogger.Debug($"GetCache - TableInfo cache for session {sessionId}");

            return tableInfoCache;
        }


        public void SaveCurrentState(string sessionId)
        {
            if (!this.CachingEnabled)
            {
                throw new InvalidOperationException("Caching is disabled!");
            }

            this.Serialize(sessionId);
        }

        /// <summary>
        /// A session that was never loaded through GetCache has nothing to write, so the call
        /// returns silently.
        /// </summary>
        private void Serialize(string sessionId)
        {
            TableInfoCache tableInfoCache;

            if (!this.tableInfoCacheDictionary.TryGetValue(sessionId, out tableInfoCache))
            {
                // Nothing to do
                return;
            }

            try
            {
                // path
                string path = GetPath(sessionId);
                // Any old file is deleted first, so the new file replaces it.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                SdkLogger.Debug($"Serialize - TableInfo cache for session {sessionId}");

                ObjectSerializer.Serialize(path, tableInfoCache);

                // Cleanup only runs as part of a successful save, once more than 12 hours have
                // passed since the last run or since construction.
                if ((DateTime.UtcNow - this.lastCleanupDate).TotalHours > 12)
                {
                    this.Cleanup();
                }
            }
            catch (Exception ex)
            {
                // Failures are asserted and logged but swallowed, so a failed save leaves the
                // in-memory cache usable.
                DebugHelper.Assert(false, "The serialization of the Cache threw an exception", ex.GetBaseException().Message);
                SdkLogger.Warn(string.Format("The serialization of the Cache for sessionId '{0}' threw an exception: {1}", sessionId, ex));
            }
        }

        private TableInfoCache Deserialize(string sessionId)
        {
            TableInfoCache tableInfocache = null;
            try
            {
                string path = GetPath(sessionId);
                bool exists = new FileInfo(path).Exists;

                if (!exists)
                {
                    return null;
                }

                try
                {
                    tableInfocache = ObjectSerializer.Deserialize<TableInfoCache>(path);
                }
                catch
                {
                    // A file that cannot be read is deleted so later loads do not fail on it
                    // again. The rethrow reaches the outer catch, which logs it and lets the
                    // method return null.
                    File.Delete(path);
                    throw;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Assert(false, "The deserialization of the Cache threw an exception", ex.GetBaseException().Message);
                SdkLogger.Warn(string.Format("The deserialization of the Cache for sessionId '{0}' threw an exception: {1}", sessionId, ex));
            }

            return tableInfocache;
        }

        /// <summary>
        /// Throws for an empty session id and creates the application data folder if needed.
        /// Example: session "abc" maps to "tableinfo_abc.cached" in that folder.
        /// </summary>
        private string GetPath(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                throw new ArgumentException("sessionId must be set");
            }

            var path = PathService.AppDataPath;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return Path.Combine(path, $"{TableInfoFileNameStart}{sessionId}.cached");
        }

        /// <summary>
        /// Skips silently when the application data folder is unset or absent. lastCleanupDate is
        /// reset even when deletion fails partway.
        /// </summary>
        public void Cleanup()
        {
            if (!this.CachingEnabled)
            {
                throw new InvalidOperationException("Caching is disabled!");
            }
            if (String.IsNullOrWhiteSpace(PathService.AppDataPath) || !Directory.Exists(PathService.AppDataPath))
            {
                return;
            }

            // A file counts as stale when its last write time, not its creation time, is more than
            // one day old.
            var fileCreationTimeThreshold = DateTime.UtcNow.AddDays(-1);
            try
            {
                // Enumerates only the "tableinfo_" cache files in the app folder.
                var files = Directory.EnumerateFiles(PathService.AppDataPath, $"{TableInfoFileNameStart}*.cached").Select(f => new FileInfo(f))
                    .Where(fi => fi.LastWriteTimeUtc < fileCreationTimeThreshold);

                foreach (var file in files)
                {
                    file.Delete();

                    // Remove from dictionary
                    var sessionId = Path.GetFileNameWithoutExtension(file.Name)?.Substring(TableInfoFileNameStart.Length);

                    // The session id is recovered by removing the "tableinfo_" prefix from the
                    // file name without extension, so the deleted file's session is also evicted
                    // from memory.
                    this.tableInfoCacheDictionary.TryRemove(sessionId, out _);
                }
            }
            catch (Exception ex)
            {
                SdkLogger.Error("Error while cleaning up the old cache files.", ex);
            }
            finally
            {
                this.lastCleanupDate = DateTime.UtcNow;
                SdkLogger.Debug("TableInfoCache cleanup executed.");
            }
        }
    }
}
