/*
 * Tests HealthCheckRestService, which answers HTTP GET on /health and /readiness from the status a
 * gRPC health service reports and from the capacity and shutdown state of
 * RequestManagementService. A HealthServiceImpl is hosted on a loopback gRPC server and queried
 * through a HealthClient. Between requests the test changes the health status, the count of active
 * GetData requests and the shutdown flag, and checks each status code and body.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Grpc.Core;
using Grpc.Health.V1;
using Grpc.HealthCheck;
using IxroRa.Qvx.QvxLibrary;
using Xunit;

namespace Tests.Grpc
{
    public class HealthCheckRestServiceTests
    {
        /// <summary>
        /// GetResponse throws WebException for error statuses; the response it carries is read the
        /// same way, so callers see 503 and 404 as plain results.
        /// </summary>
        private static (HttpStatusCode, string) Get(int port, string path)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}{path}");
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                return (response.StatusCode, reader.ReadToEnd());
        }

        [Fact]
        public void Answers_HealthAndReadinessFromTheHealthServiceAndTheCapacity()
        {
            // Binding to port 0 and stopping again yields a free port number for the REST service,
            // which takes its port from the config.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int restPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var health = new HealthServiceImpl();
            // The empty service name is the overall server status in the gRPC health protocol.
            health.SetStatus("", HealthCheckResponse.Types.ServingStatus.Serving);
            var server = new Server { Services = { Health.BindService(health) }, Ports = { new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure) } };
            server.Start();
            var channel = new Channel("127.0.0.1", server.Ports.First().BoundPort, ChannelCredentials.Insecure);
            var config = new GrpcConfigInfo { MaxActiveReloads = 1, RestPort = restPort, HealthCheckDeadline = 5 };
            var requestManagement = new RequestManagementService(config);
            var rest = new HealthCheckRestService(new Health.HealthClient(channel), config, requestManagement);
            // Start runs on its own thread so the test can go on; IsBackground keeps that thread
            // from holding the process open.
            new Thread(rest.Start) { IsBackground = true }.Start();
            try
            {
                Assert.Equal((HttpStatusCode.OK, "OK"), Get(restPort, "/health"));
                Assert.Equal((HttpStatusCode.OK, "OK"), Get(restPort, "/readiness"));
                // A query string makes the path unknown to the service, which answers 404.
                Assert.Equal(HttpStatusCode.NotFound, Get(restPort, "/health?x=1").Item1);

                health.SetStatus("", HealthCheckResponse.Types.ServingStatus.NotServing);
                Assert.Equal((HttpStatusCode.ServiceUnavailable, "NotServing"), Get(restPort, "/readiness"));

                health.SetStatus("", HealthCheckResponse.Types.ServingStatus.Serving);
                requestManagement.RegisterRequest(LongLivedRequestType.GetData);
                // The health service reports Serving again, but one GetData fills MaxActiveReloads
                // = 1, so readiness answers 503.
                Assert.Equal(HttpStatusCode.ServiceUnavailable, Get(restPort, "/readiness").Item1);
                requestManagement.RequestShutdown();
                // With a request still active after RequestShutdown, the body starts with SHUTDOWN
                // PENDING; once it is unregistered, the body becomes SHUTDOWN READY, still with
                // 503.
                Assert.StartsWith("SHUTDOWN PENDING", Get(restPort, "/readiness").Item2);
                requestManagement.UnregisterRequest(LongLivedRequestType.GetData);
                Assert.Equal((HttpStatusCode.ServiceUnavailable, "SHUTDOWN READY"), Get(restPort, "/readiness"));
            }
            finally
            {
                // The REST service is stopped before the channel it queries is shut down.
                rest.Stop();
                channel.ShutdownAsync().Wait();
                server.ShutdownAsync().Wait();
            }
        }
    }
}
