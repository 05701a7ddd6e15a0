/*
 * Wraps a received QvxRequest as a server event whose base is built with Continue feedback,
 * leaving a public Reply field to fill later.
 */
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator.Events
{
    public class RequestRecievedEventProxy : QvxServerEventsBase
    {
        public QvxRequest Request;
        /// <summary>
        /// The constructor never sets this, so it stays null until something assigns it.
        /// </summary>
        public QvxReply Reply;
        public RequestRecievedEventProxy(QvxRequest request) : base(QvxCommandProxyFeedback.Continue)
        {
            Request = request;
        }
    }
}
