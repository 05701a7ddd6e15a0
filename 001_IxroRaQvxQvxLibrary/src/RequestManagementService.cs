/*
 * Counts active long-lived gRPC requests by kind (data fetch, file download, file upload) and
 * answers capacity questions against the configured limits. It also keeps a pool of reusable data
 * sessions, keyed by reload id, connection details and caller identity. Callers pair
 * RegisterRequest with UnregisterRequest around each request. They obtain sessions through
 * GetExistingSession or GetOrAddSession, which mark them busy, and hand them back through
 * ReleaseSession or DestroySession. When reuse is enabled, a self-rescheduling timer destroys idle
 * sessions. After RequestShutdown, every capacity check reports full and idle sessions are cleared
 * at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Grpc.Core;
using IxroRa.Qvx.QvxLibrary.Logging;
using Garvovex.Proto;

namespace IxroRa.Qvx.QvxLibrary
{


    /// <summary>
    /// Contract for serving file capabilities, metadata, listings and streamed transfers. Download
    /// writes to the server stream, and Upload reads the client stream to completion before
    /// returning its single response.
    /// </summary>
    public interface IFileHostingProvider
    {
        Capabilities GetCapabilities(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo);
        FileMeta GetFileMetadata(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName);
        IEnumerable<ListItem> GetFileList(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string pathPattern);
        System.Threading.Tasks.Task Download(EngineCallContext engineCallContext, IAsyncStreamReader<DownloadRequest> requestStream,
            IServerStreamWriter<DownloadResponse> responseStream, System.Threading.CancellationToken cancellationToken);
        System.Threading.Tasks.Task<UploadResponse> Upload(EngineCallContext engineCallContext, IAsyncStreamReader<UploadRequest> requestStream,
           System.Threading.CancellationToken cancellationToken);
    }


    /// <summary>
    /// None is not counted: RegisterRequest and UnregisterRequest log a warning for it, and
    /// GetActiveRequests reports 0.
    /// </summary>
    public enum LongLivedRequestType
    {
        None = 0,
        GetData = 1,
        FileDownload = 2,
        FileUpload = 3,
    }

    /// <summary>
    /// Manages long lived request counts, the ActiveReloadCount is only used if GrpcConfigInfo.MaxActiveReloads is greater than 0
    /// Also managed reload sessions.
    /// </summary>
	public class RequestManagementService
    {
        /// <summary>
        /// Guards the three counters during increments and decrements only; the capacity properties
        /// and GetActiveRequests read them without taking this lock.
        /// </summary>
        private readonly object requestCountLockObject = new object();
        private readonly GrpcConfigInfo grpcConfigInfo;
        private int activeGetDataCount;
        private int activeFileDownloadCount;
        private int activeFileUploadCount;
        private readonly Action<LongLivedRequestType> newRequestHandler;
        private readonly Action<ExecuteInfo> requestCompleteHandler;
        /// <summary>
        /// Holds only reusable sessions, keyed by GetSessionKey. Sessions created without reuse are
        /// never added here.
        /// </summary>
        private ConcurrentDictionary<string, GetDataSession> getDataSessions = new ConcurrentDictionary<string, GetDataSession>();
        private System.Threading.Timer cleanupTimer;
        /// <summary>
        /// Stays 0 when session reuse is disabled, and then no timer is created.
        /// </summary>
        private int cleanupTimerInterval; // seconds
        private int sessionKeepSeconds;

        public RequestManagementService(GrpcConfigInfo grpcConfigInfo, Action<LongLivedRequestType> onNewRequestHandler = null, Action<ExecuteInfo> onRequestCompleteHandler = null)
        {
            this.grpcConfigInfo = grpcConfigInfo;
            this.newRequestHandler = onNewRequestHandler;
            this.requestCompleteHandler = onRequestCompleteHandler;

            if (grpcConfigInfo.ReuseReloadSession)
            {
                QvxLogger.Debug(string.Format("RequestManagementService Reuse Reload Session is enabled, ReloadSessionLife {0}", grpcConfigInfo.ReloadSessionLife));
                this.sessionKeepSeconds = grpcConfigInfo.ReloadSessionLife;
                // do cleanup in thread with timer
                this.cleanupTimerInterval = sessionKeepSeconds > 30 ? 30 : sessionKeepSeconds; // maximum 30 sec
                // The timer is one-shot (period Infinite) and re-arms itself after each pass. A
                // pass therefore never overlaps the next one. Once shutdown is requested, the next
                // tick disposes the timer instead of re-arming it. With ReloadSessionLife 120, for
                // example, checks run every 30 seconds.
                this.cleanupTimer = new System.Threading.Timer((callingObject) =>
                {
                    RequestManagementService self = callingObject as RequestManagementService;
                    self.ClearUnusedSessions();
                    if (!self.IsShutdownRequested)
                    {
                        self.cleanupTimer.Change(cleanupTimerInterval * 1000, System.Threading.Timeout.Infinite); // set next check time
                    }
                    else
                    {
                        self.cleanupTimer.Dispose(); // stop
                    }
                }, this, cleanupTimerInterval * 1000, System.Threading.Timeout.Infinite);
            }
        }

        public int ActiveReloadCount
        {
            get
            {
                // Sums all three kinds, so file transfers count against the reload limit as well
                // as data fetches.
                return activeGetDataCount + activeFileDownloadCount + activeFileUploadCount;
            }
        }

        public int MaxActiveReloads
        {
            get
            {
                return grpcConfigInfo.MaxActiveReloads;
            }
        }

        public bool IsShutdownRequested { get; private set; }

        public bool IsShutdownCleanupComplete
        {
            get
            {
                // True only once shutdown was requested and every registered request has been
                // unregistered.
                return (IsShutdownRequested && this.ActiveReloadCount == 0);
            }
        }

        public bool AtCapacity
        {
            get
            {
                if (IsShutdownRequested) return true;
                // A MaxActiveReloads of 0 or less disables the limit. With a limit of 4, the
                // fourth active request makes this true, because the comparison is >=.
                return grpcConfigInfo.MaxActiveReloads > 0 && ActiveReloadCount >= grpcConfigInfo.MaxActiveReloads;
            }
        }

        public bool AtAdditionalReloadCapacity
        {
            get
            {
                if (IsShutdownRequested) return true;
                // Allows ReloadsAboveMaxAllowance requests beyond the normal limit. With a limit
                // of 4 and an allowance of 2, this turns true at 6 active requests.
                return grpcConfigInfo.MaxActiveReloads > 0 && ActiveReloadCount >= grpcConfigInfo.MaxActiveReloads + grpcConfigInfo.ReloadsAboveMaxAllowance;
            }
        }
        public bool AtAdditionalFileTransferCapacity
        {
            get
            {
                if (IsShutdownRequested) return true;
                // An allowance of 0 means no extra file transfers are ever admitted. Otherwise,
                // data fetches consume the shared slots first. With allowance 2, limit 4 and 3
                // active data fetches, the threshold is 2 + 4 - 3 = 3, so 3 active transfers
                // report full.
                return grpcConfigInfo.FileTransferAboveMaxAllowance == 0 || activeFileDownloadCount + activeFileUploadCount >= grpcConfigInfo.FileTransferAboveMaxAllowance + MaxActiveReloads - activeGetDataCount;
            }
        }

        public int ActiveSessionsCount
        {
            get
            {
                return getDataSessions.Count;
            }
        }

        public void RegisterRequest(LongLivedRequestType requestType)
        {
            lock (requestCountLockObject)
            {
                if (requestType == LongLivedRequestType.GetData)
                {
                    activeGetDataCount++;
                }
                else if (requestType == LongLivedRequestType.FileDownload)
                {
                    activeFileDownloadCount++;
                }
                else if (requestType == LongLivedRequestType.FileUpload)
                {
                    activeFileUploadCount++;
                }
                else
                {
                    QvxLogger.Warn(string.Format("Ignoring register request for type {0}", requestType));
                }
            }
            // The handler runs outside the lock and is called even for a type that was ignored
            // above.
            if (newRequestHandler != null)
            {
                newRequestHandler(requestType);
            }
        }

        public void UnregisterRequest(LongLivedRequestType requestType)
        {
            lock (requestCountLockObject)
            {
                if (requestType == LongLivedRequestType.GetData)
                {
                    activeGetDataCount--;
                }
                else if (requestType == LongLivedRequestType.FileDownload)
                {
                    activeFileDownloadCount--;
                }
                else if (requestType == LongLivedRequestType.FileUpload)
                {
                    activeFileUploadCount--;
                }
                else
                {
                    QvxLogger.Warn(string.Format("Ignoring unregister request for type {0}", requestType));
                }
            }
        }

        /// <summary>
        /// Decrements first, so the completion handler sees counts that no longer include this
        /// request.
        /// </summary>
        public void UnregisterRequest(LongLivedRequestType requestType, ExecuteInfo executeInfo)
        {
            UnregisterRequest(requestType);
            if (requestCompleteHandler != null)
            {
                requestCompleteHandler(executeInfo);
            }
        }

        public void RequestShutdown()
        {
            IsShutdownRequested = true;
            // Because the flag is set first, ClearUnusedSessions destroys every idle, valid
            // session now rather than waiting for it to age out.
            this.ClearUnusedSessions();
        }

        public int GetActiveRequests(LongLivedRequestType requestType)
        {
            var result = 0;
            if (requestType == LongLivedRequestType.GetData)
            {
                result = activeGetDataCount;
            }
            else if (requestType == LongLivedRequestType.FileDownload)
            {
                result = activeFileDownloadCount;
            }
            else if (requestType == LongLivedRequestType.FileUpload)
            {
                result = activeFileUploadCount;
            }
            return result;
        }

        public GetDataSession GetExistingSession(EngineCallContext engineCallContext, Garvovex.Proto.DataRequest dataRequest)
        {
            // Without reuse or a ReloadId, there is nothing to look up; the caller is expected to
            // create a fresh session.
            if (!grpcConfigInfo.ReuseReloadSession || string.IsNullOrEmpty(dataRequest?.SessionInfo?.ReloadId))
            {
                return null;
            }
            GetDataSession existingSession;
            string sessionKey = GetSessionKey(dataRequest, engineCallContext);
            if (!getDataSessions.TryGetValue(sessionKey, out existingSession))
            {
                // no existing session for ReloadId
                return null;
            }
            // Checking and marking busy under the session's own lock lets only one caller claim an
            // idle session. A second concurrent caller sees InUse and gets null.
            lock (existingSession)
            {
                if (existingSession.InUse || existingSession.Invalid || existingSession.Destroyed)
                {
                    // existing session is busy
                    return null;
                }
                existingSession.MakeBusy();
            }
            return existingSession;
        }

        public GetDataSession GetOrAddSession(EngineCallContext engineCallContext, Garvovex.Proto.DataRequest dataRequest)
        {
            if (!grpcConfigInfo.ReuseReloadSession || string.IsNullOrEmpty(dataRequest?.SessionInfo?.ReloadId))
            {
                QvxLogger.Debug("Creating new reload session without reloadid", engineCallContext);
                return new GetDataSession("", dataRequest, engineCallContext, false);
            }
            string sessionKey = GetSessionKey(dataRequest, engineCallContext);
            bool newCreated = false;
            // newCreated is set only when the factory ran on this call. An existing entry leaves
            // it false and leads to the validity checks below.
            GetDataSession sessionObject = getDataSessions.GetOrAdd(sessionKey, (key) =>
            {
                QvxLogger.Debug("Creating new GetDataSession for " + dataRequest.SessionInfo.ReloadId, engineCallContext);
                newCreated = true;
                return new GetDataSession(sessionKey, dataRequest, engineCallContext, true);
            });
            lock (sessionObject)
            {
                // A session that is Invalid or Destroyed is on its way out of the dictionary,
                // either through cleanup or DestroySession. Its key must be free before a
                // replacement can be added.
                if (!newCreated)
                {
                    if (sessionObject.Invalid || sessionObject.Destroyed)
                    {
                        QvxLogger.Debug("Waiting for existing connection for cleanup for " + dataRequest.SessionInfo.ReloadId, engineCallContext);
                        // wait for existing session to go
                        bool goneOk = false;
                        // Sleeps grow by two seconds per attempt (2, 4, ... 20), so ten attempts
                        // wait 110 seconds in total before giving up. The session lock is released
                        // during each wait, so DestroySession can take it and remove the old
                        // session.
                        for (int i = 1; i <= 10; i++) /* wait a max of 110 sec, in 10 steps */
                        {
                            // Monitor.Wait returns on a pulse or when the timeout expires. The
                            // dictionary is re-checked after each return to see whether the old
                            // entry has gone.
                            System.Threading.Monitor.Wait(sessionObject, i * 2 * 1000);
                            GetDataSession checkExist;
                            if (!getDataSessions.TryGetValue(sessionKey, out checkExist))
                            {
                                goneOk = true;
                                break;
                            }
                        }
                        if (!goneOk)
                        {
                            throw new Exception("Could not create reload session for " + dataRequest.SessionInfo.ReloadId + ", existing session not cleared yet");
                        }
                        // create new session
                        GetDataSession newSession = new GetDataSession(sessionKey, dataRequest, engineCallContext, true);
                        // mark new session busy
                        newSession.MakeBusy();
                        // TryAdd fails if another caller put a session under the same key after
                        // the wait ended. In that case this request fails instead of sharing that
                        // session.
                        if (!getDataSessions.TryAdd(sessionKey, newSession))
                        {
                            throw new Exception("Could not create reload session for " + dataRequest.SessionInfo.ReloadId + ", unabled to add new session");
                        }
                        // The new session is returned while the lock on the old object is still
                        // held. The return leaves the lock block, which releases it.
                        return newSession;
                    }
                    else
                    {
                        QvxLogger.Debug("Found existing reload session for " + dataRequest.SessionInfo.ReloadId, engineCallContext);
                    }
                }
                // mark session busy
                sessionObject.MakeBusy();
            }
            return sessionObject;
        }

        private string GetSessionKey(Garvovex.Proto.DataRequest dataRequest, EngineCallContext engineCallContext)
        {
            // Whitespace-only user, password, tenant and user id parts are skipped. For example,
            // ReloadId "r1", connection string "cs", user "u", no password and tenant "t" give
            // "r1:cs:u:t". Requests that differ in any credential or caller identity therefore
            // never share a session.
            var connectionString = dataRequest.Connection.ConnectionString;
            if (!string.IsNullOrWhiteSpace(dataRequest.Connection.User))
            {
                connectionString += ":" + dataRequest.Connection.User;
            }
            if (!string.IsNullOrWhiteSpace(dataRequest.Connection.Password))
            {
                connectionString += ":" + dataRequest.Connection.Password;
            }
            var key = dataRequest.SessionInfo.ReloadId + ":" + connectionString;
            if (!string.IsNullOrWhiteSpace(engineCallContext.TenantId))
            {
                key = key + ":" + engineCallContext.TenantId;
            }
            if (!string.IsNullOrWhiteSpace(engineCallContext.UserId))
            {
                key = key + ":" + engineCallContext.UserId;
            }
            return key;
        }

        public void ReleaseSession(GetDataSession getDataSession)
        {
            // A reusable session is only freed and stays in the dictionary, so a later request
            // with the same key can pick it up. A non-reusable one is destroyed immediately.
            lock (getDataSession)
            {
                getDataSession.MakeFree();
                if (!getDataSession.Reusable)
                {
                    getDataSession.Destroy();
                }
            }
        }

        public void DestroySession(GetDataSession getDataSession)
        {
            lock (getDataSession)
            {
                QvxLogger.Debug(string.Format("ReleaseSession {0} {1}", getDataSession.InUse, getDataSession.QvxConnection != null ? getDataSession.QvxConnection.GetType().Name : "no connection"), getDataSession.LastEngineContext);
                getDataSession.MakeFree();
                // Skips a second Destroy on a reusable session that is already destroyed; every
                // other case destroys it.
                if (getDataSession.Destroyed && getDataSession.Reusable)
                {
                    // do nothing
                }
                else
                {
                    getDataSession.Destroy();
                }
            }
            // Removal happens after the session lock is released. Non-reusable sessions were never
            // stored, so only reusable ones are removed. A GetOrAddSession call waiting on this
            // key sees the entry gone on its next check.
            if (getDataSession.Reusable)
            {
                GetDataSession removeObj;
                if (!getDataSessions.TryRemove(getDataSession.SessionKey, out removeObj))
                {
                    QvxLogger.Warn("Failed to remove reload session", getDataSession.LastEngineContext);
                }
            }
        }

        public void ClearUnusedSessions()
        {
            try
            {
                var shut = IsShutdownRequested;
                var rem = 0;
                // Iterating a snapshot keeps the loop unaffected by sessions added or removed
                // concurrently.
                var current = getDataSessions.ToArray();
                List<GetDataSession> removeLater = new List<GetDataSession>();
                foreach (var check in current)
                {
                    var checkSession = check.Value;
                    GetDataSession destroyObj = null;
                    lock (checkSession)
                    {
                        // During shutdown, any idle, valid session qualifies. Otherwise a session
                        // must have been unused longer than sessionKeepSeconds. With a keep time
                        // of 300 and LastUsed at 10:00:00, it is cleared by a pass after 10:05:00.
                        if (!checkSession.Invalid && !checkSession.InUse && (shut || checkSession.LastUsed.AddSeconds(sessionKeepSeconds) < DateTime.UtcNow))
                        {
                            // shutdown, so clear all else
                            // older then sessionKeepSeconds
                            QvxLogger.Debug("Clearing session QvxConnection " + (checkSession.QvxConnection != null ? checkSession.QvxConnection.GetType().Name : "no connection"), checkSession.LastEngineContext);
                            // mark invalid so noone else will get hold of it
                            checkSession.Invalid = true;
                            // Setting Invalid under the lock makes GetExistingSession refuse the
                            // session and GetOrAddSession wait for it. It also stops a later pass
                            // from picking it again. The destroy itself runs after this lock is
                            // released.
                            destroyObj = checkSession;
                        }
                    }
                    if (destroyObj != null)
                    {
                        DestroySession(destroyObj);
                        rem++;
                    }
                }
                if (rem > 0)
                {
                    QvxLogger.Debug(string.Format("No of GetDataSession cleared {0}", rem));
                }

            }
            catch (Exception e)
            {
                // Errors are logged rather than thrown, so the timer callback still reaches its
                // re-arm step after a failed pass.
                QvxLogger.Error("Error during ClearUnusedSessions", e);
            }
        }
    }

    /// <summary>
    /// Carries the running totals of rows and bytes loaded, plus whether loading was cancelled.
    /// </summary>
    public struct WriteRowInfo
    {
        public ulong TotalRows;
        public ulong BytesLoaded;
        public bool Cancelled;
    }
}
