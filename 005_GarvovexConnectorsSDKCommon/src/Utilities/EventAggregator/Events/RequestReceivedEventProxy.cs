/*
 * Event carrying a received request; its Reply starts unset and its feedback starts as Continue.
 */
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator.Events
{
    public class RequestReceivedEventProxy : QvxServerEventsBase
    {
        public QvxRequest Request;
        public QvxReply Reply;

        public RequestReceivedEventProxy(QvxRequest request) : base(QvxCommandProxyFeedback.Continue)
        {
            this.Request = request;
        }
    }
}
