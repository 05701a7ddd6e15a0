/*
 * Event carrying a prepared reply, created with Continue as its initial feedback.
 */
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator.Events
{
    public class ReplyPreparedEventProxy : QvxServerEventsBase
    {
        public QvxReply Reply;

        public ReplyPreparedEventProxy(QvxReply reply) : base(QvxCommandProxyFeedback.Continue)
        {
            this.Reply = reply;
        }
    }
}
