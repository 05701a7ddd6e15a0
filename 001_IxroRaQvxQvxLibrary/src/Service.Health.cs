/*
 * Serves HTTP liveness and readiness endpoints on the configured REST port. Start blocks its
 * caller in a loop that queues one BeginGetContext at a time and waits on either the stop event or
 * that pending accept. ListenerCallback then routes each request: /health gets a fixed reply,
 * /readiness combines the request manager's capacity and shutdown state with a gRPC health check,
 * and anything else gets 404. Stop signals the event that ends the loop and stops the listener on
 * a background task. Readiness results are logged only when they change, using three fields shared
 * across calls.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Health.V1;
using IxroRa.Qvx.QvxLibrary.Logging;

namespace IxroRa.Qvx.QvxLibrary
{
    public class HealthCheckRestService
    {
        private HttpListener listener;
        private Health.HealthClient client;
        private Task healthServerTask;
        private GrpcConfigInfo grpcConfig;
        private readonly ManualResetEvent stopEvent;
        private RequestManagementService requestManagementService;

        // keep track of these values so that we only log changes to shutdown state, but not 
        // a potentially large number of redundant logs because they are not changing
        private bool lastIsShutdownRequested;
        private int lastActiveReloadCount;
        /// <summary>
        /// Starts at -1, which no HTTP status equals, so the first readiness check is always
        /// logged.
        /// </summary>
        private int lastReadinessStatusCode = -1;

        public HealthCheckRestService(Health.HealthClient client, GrpcConfigInfo grpcConfig,
            RequestManagementService requestManagementService)
        {
            this.client = client;
            this.grpcConfig = grpcConfig;
            this.requestManagementService = requestManagementService;
            this.stopEvent = new ManualResetEvent(false);

            // Create a Http server and start listening for incoming connections
            listener = new HttpListener();
            // The + wildcard accepts any host name on RestPort, and HttpListener requires the
            // prefix to end with a slash.
            listener.Prefixes.Add("http://+:" + grpcConfig.RestPort + "/");
        }

        public void Start()
        {
            listener.Start();
            QvxLogger.Debug($"Connector Health Check API created and listening on port {grpcConfig.RestPort}...");

            while (listener.IsListening)
            {
                IAsyncResult result = listener.BeginGetContext(ListenerCallback, listener);
                // Index 0 means the stop event was set, which ends the loop. Index 1 means the
                // accept completed, so the next BeginGetContext is queued.
                if (WaitHandle.WaitAny(new WaitHandle[] { this.stopEvent, result.AsyncWaitHandle }) == 0)
                {
                    break;
                }
            }
        }

        public void Stop()
        {
            // The event is set first so Start's loop exits even if stopping the listener is slow
            // or the listener is null.
            this.stopEvent.Set();

            if (this.listener == null)
                return;

            // Stopping runs on a pool task, so Stop returns without waiting for the listener to
            // close.
            Task.Run(() =>
            {
                listener.Stop();
            });
        }

        public void ListenerCallback(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;

            // Call EndGetContext to complete the asynchronous operation.
            if (listener == null || !listener.IsListening)
                return;

            // This is reached only while the listener is still listening; after Stop, the callback
            // returns without completing the accept or sending a reply.
            HttpListenerContext context = listener.EndGetContext(result);
            HttpListenerRequest request = context.Request;

            // Obtain a response object.
            HttpListenerResponse response = context.Response;

            // RawUrl is compared exactly, so "/health/" or "/health?x=1" falls through to 404.
            if (request.RawUrl == @"/health")
                WriteHealthCheckResponse(request, response);
            else if(request.RawUrl == @"/readiness")
                WriteReadinessCheckResponse(request, response);
            else
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                response.Close();
            }
        }
        
        private void WriteHealthCheckResponse(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                // Liveness never consults gRPC or request state; answering at all means the
                // listener thread is alive.
                string responseString = "OK";
                
                byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                Stream output = response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();                    
            }
            catch (Exception err)
            {
                QvxLogger.Error("Error building health check response", err);
            }
        }

        /// <summary>
        /// Picks one of three messages: ready to shut down, shutdown waiting on active requests
        /// (with per-type counts), or at the reload limit.
        /// </summary>
        private string GetAtCapacityResponse()
        {
            var resultMessage = string.Empty;

            if (requestManagementService.IsShutdownRequested)
            {
                if (requestManagementService.IsShutdownCleanupComplete)
                    resultMessage = "SHUTDOWN READY";
                else
                    resultMessage =
                        $"SHUTDOWN PENDING: awaiting completion of existing active requests for {GetActiveRequestsString()})";

            }
            else
                resultMessage =
                    $"The connector is already serving the max active reloads: {requestManagementService.MaxActiveReloads}";

            return resultMessage;
        }

        private void WriteReadinessCheckResponse(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var responseString = "NOK";
                // These defaults mean an exception in the inner block yields 503 with the error
                // appended, e.g. "NOK - RpcException: ...".
                int statusCode = (int)HttpStatusCode.ServiceUnavailable;

                try
                {
                    if (requestManagementService.AtCapacity)
                    {
                        responseString = GetAtCapacityResponse();
                        statusCode = (int)HttpStatusCode.ServiceUnavailable;
                    }
                    else
                    {
                        // A status of NOTSERVING triggers k8s to stop sending requests, it the timeout period for a
                        // NOTSERVING status is exceeded k8s will restart the pod - but it will wait for existing
                        // requests to complete before stopping the existing pod for restart.

                        var healthRequest = new HealthCheckRequest
                        {
                            Service = ""
                        };
                        // The deadline is now plus HealthCheckDeadline seconds; a gRPC server that
                        // doesn't answer in time makes Check throw, and the catch below reports
                        // it.
                        var healthCheckResponse = client.Check(healthRequest, deadline: DateTime.UtcNow.AddSeconds(grpcConfig.HealthCheckDeadline));

                        if (healthCheckResponse.Status == HealthCheckResponse.Types.ServingStatus.Serving)
                        {
                            // Capacity is checked again because active reloads can change while
                            // the gRPC call is pending.
                            if (!requestManagementService.AtCapacity)
                            {
                                responseString = "OK";
                                statusCode = (int)HttpStatusCode.OK;
                            }
                            else
                            {
                                responseString = GetAtCapacityResponse();
                                statusCode = (int)HttpStatusCode.ServiceUnavailable;
                            }
                        }
                        else
                        {
                            // A non-serving status such as NotServing is returned by name with the
                            // default 503.
                            responseString = healthCheckResponse.Status.ToString();
                        }
                    }

                }
                catch (Exception err) {
                    responseString += $" - {err.GetType().Name}: {err.Message}";
                }

                // Logs when the status changes, when the shutdown flag flips, or during shutdown
                // when the active reload count moves, e.g. 3 to 2 while draining, so shutdown
                // progress stays visible without logging every probe.
                if(statusCode != lastReadinessStatusCode || 
                    lastIsShutdownRequested != requestManagementService.IsShutdownRequested ||
                    (requestManagementService.IsShutdownRequested && lastActiveReloadCount != requestManagementService.ActiveReloadCount))
                {
                    QvxLogger.Info($"readiness status: {statusCode} - {responseString}");
                    this.lastReadinessStatusCode = statusCode;
                    this.lastIsShutdownRequested = requestManagementService.IsShutdownRequested;
                    this.lastActiveReloadCount = requestManagementService.ActiveReloadCount;
                }

                // The status must be set before the body is written, since writing to the output
                // stream sends the headers.
                response.StatusCode = statusCode;

                byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                Stream output = response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();
            }
            catch (Exception err)
            {
                // Failures here are only logged; no status or body is sent from this path.
                QvxLogger.Error("Error building readiness check response", err);
            }
        }

        private string GetActiveRequestsString()
        {
            // Reports the active count for each long-lived request type, for the shutdown-pending
            // message.
            return $"GetData({requestManagementService.GetActiveRequests(LongLivedRequestType.GetData)}), Upload({requestManagementService.GetActiveRequests(LongLivedRequestType.FileUpload)}), " +
                   $"and Download({requestManagementService.GetActiveRequests(LongLivedRequestType.FileDownload)})";
        }
    }
}
