/*
 * Tests RequestManagementService's two jobs: counting long-lived requests against MaxActiveReloads
 * and ReloadsAboveMaxAllowance, and keeping GetData sessions keyed by reload id. The session test
 * takes sessions through use, release, reuse and destruction, and then uses two threads to check
 * that a request for an invalid session waits until that session is destroyed.
 */
using System.Threading;
using Garvovex.Proto;
using IxroRa.Qvx.QvxLibrary;
using Xunit;

namespace Tests.Grpc
{
    public class RequestManagementServiceTests
    {
        private static readonly EngineCallContext Context = new EngineCallContext();

        private static DataRequest Request(string reloadId) => new DataRequest
        {
            Connection = new ConnectionInfo { ConnectionString = "Rows=1;" },
            SessionInfo = new SessionInfo { ReloadId = reloadId }
        };

        [Fact]
        public void Capacity_CountsEveryLongLivedRequestAndAllowsReloadsAboveTheMaximum()
        {
            // With a maximum of 2 and an allowance of 1: GetData plus FileDownload makes 2 and
            // reaches AtCapacity, and a third GetData reaches AtAdditionalReloadCapacity at 3.
            var service = new RequestManagementService(new GrpcConfigInfo { MaxActiveReloads = 2, ReloadsAboveMaxAllowance = 1 });
            service.RegisterRequest(LongLivedRequestType.GetData);
            Assert.False(service.AtCapacity);
            service.RegisterRequest(LongLivedRequestType.FileDownload);
            Assert.True(service.AtCapacity);
            Assert.False(service.AtAdditionalReloadCapacity);
            service.RegisterRequest(LongLivedRequestType.GetData);
            Assert.True(service.AtAdditionalReloadCapacity);
            service.UnregisterRequest(LongLivedRequestType.GetData);
            Assert.False(service.AtAdditionalReloadCapacity);

            // A maximum of 0 sets no limit on reloads, but RequestShutdown makes AtCapacity true
            // anyway.
            var unlimited = new RequestManagementService(new GrpcConfigInfo { MaxActiveReloads = 0 });
            unlimited.RegisterRequest(LongLivedRequestType.GetData);
            Assert.False(unlimited.AtAdditionalReloadCapacity);
            unlimited.RequestShutdown();
            Assert.True(unlimited.AtCapacity);
        }

        [Fact]
        public void Sessions_AreReusedByReloadIdOnlyWhenFreeAndReusable()
        {
            var service = new RequestManagementService(new GrpcConfigInfo { ReuseReloadSession = true, ReloadSessionLife = 600 });
            // A session from GetOrAddSession is in use, and GetExistingSession does not hand out a
            // session in use until it is released.
            GetDataSession session = service.GetOrAddSession(Context, Request("r1"));
            Assert.True(session.InUse);
            Assert.Null(service.GetExistingSession(Context, Request("r1")));

            service.ReleaseSession(session);
            Assert.Same(session, service.GetExistingSession(Context, Request("r1")));
            // A different reload id gets a new session, and both are counted as active.
            Assert.NotSame(session, service.GetOrAddSession(Context, Request("r2")));
            Assert.Equal(2, service.ActiveSessionsCount);

            service.DestroySession(session);
            Assert.Null(service.GetExistingSession(Context, Request("r1")));

            // A session with an empty reload id is not kept for reuse; releasing it destroys it.
            GetDataSession single = service.GetOrAddSession(Context, Request(""));
            service.ReleaseSession(single);
            Assert.True(single.Destroyed);

            // A request for a session the cleanup has marked invalid waits for it to be destroyed, and lets that happen.
            GetDataSession old = service.GetOrAddSession(Context, Request("r3"));
            service.ReleaseSession(old);
            old.Invalid = true;
            GetDataSession replacement = null;
            var request = new Thread(() => replacement = service.GetOrAddSession(Context, Request("r3")));
            request.Start();
            // The pause gives the request thread time to start waiting on the invalid session
            // before the destroy runs.
            Thread.Sleep(500);
            var destroy = new Thread(() => service.DestroySession(old));
            destroy.Start();
            // Both joins have timeouts so a deadlock between the waiting request and the destroy
            // fails the test instead of hanging it.
            Assert.True(destroy.Join(1500));
            Assert.True(request.Join(5000));
            Assert.NotSame(old, replacement);
        }
    }
}
