/*
 * Starts an HttpListener in the constructor and serves it from one background thread that loops on
 * GetContext, so requests are answered one at a time. Every answer is built from the
 * ConnectorMetrics instance exposed by this class. FormatMetrics walks that instance's public
 * properties by reflection and writes each counter or labelled metric through AppendCounter. The
 * loop ends when the listener is no longer listening or GetContext throws.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using Garvovex.Connectors.SDK.Common.Logging;

namespace Garvovex.Connectors.Common
{
    /// <summary>
    /// The connector's metrics over HTTP on the loopback port given: GET /metrics answers each
    /// metric as a text line, `name value` for a counter and `name{label="x"} value` for a
    /// labelled one (a metric with observations also gives `name_count`); other paths answer 404.
    /// The listener serves on a background thread for the life of the process.
    /// </summary>
    public class ConnectorServiceRestApi
    {
        private readonly HttpListener listener = new HttpListener();

        public ConnectorServiceRestApi(int restPort)
        {
            // HttpListener needs the trailing slash on a prefix, and the host name localhost
            // limits it to that name.
            listener.Prefixes.Add($"http://localhost:{restPort}/");
            // Start throws if the prefix cannot be bound, so the constructor fails before the
            // thread starts.
            listener.Start();
            // A background thread does not keep the process alive at exit.
            new Thread(Serve) { IsBackground = true, Name = "ConnectorServiceRestApi" }.Start();
        }

        public ConnectorMetrics ConnectorMetrics { get; } = new ConnectorMetrics();

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is InvalidOperationException)
                {
                    // GetContext throws these once the listener is stopped or closed, which ends
                    // the loop.
                    break;
                }

                try
                {
                    // The trailing slash is trimmed, so /metrics/ matches too; AbsolutePath
                    // excludes the query string.
                    bool isMetrics = context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath.TrimEnd('/') == "/metrics";
                    byte[] body = Encoding.UTF8.GetBytes(isMetrics ? FormatMetrics() : "Not found");
                    context.Response.StatusCode = isMetrics ? 200 : 404;
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    // A failure on one request is logged and the loop goes on with the next.
                    SdkLogger.Error("Error answering a metrics request", ex);
                }
            }
        }

        private string FormatMetrics()
        {
            var text = new StringBuilder();
            // The property name becomes the metric name; properties that are neither a Counter nor
            // a LabelledMetric write no line.
            foreach (var property in typeof(ConnectorMetrics).GetProperties())
            {
                var value = property.GetValue(ConnectorMetrics);
                if (value is ConnectorMetrics.Counter counter)
                {
                    AppendCounter(text, property.Name, string.Empty, counter);
                }
                else if (value is ConnectorMetrics.LabelledMetric labelled)
                {
                    foreach (var label in labelled.Labels)
                    {
                        // Example: a labelled metric Errors with key Timeout gives lines starting
                        // Errors{label="Timeout"}; the key is inserted unescaped.
                        AppendCounter(text, property.Name, $"{{label=\"{label.Key}\"}}", label.Value);
                    }
                }
            }
            return text.ToString();
        }

        private static void AppendCounter(StringBuilder text, string name, string labels, ConnectorMetrics.Counter counter)
        {
            // The invariant culture keeps the number format the same whatever the server locale.
            text.Append(name).Append(labels).Append(' ').AppendLine(counter.Value().ToString(CultureInfo.InvariantCulture));
            // Example: a counter with Count 3 adds the line name_count 3 after its value line;
            // with Count 0 only the value line is written.
            if (counter.Count > 0)
            {
                text.Append(name).Append("_count").Append(labels).Append(' ').AppendLine(counter.Count.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
