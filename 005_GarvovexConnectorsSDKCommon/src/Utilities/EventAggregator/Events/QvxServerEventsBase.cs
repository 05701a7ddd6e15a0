/*
 * Base for server events that carry a feedback value; a handler can replace it through
 * SetFeedback.
 */
using Garvovex.Connectors.SDK.Common.Utilities.EventAggregator;

namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator.Events
{
    public class QvxServerEventsBase : EventBase
    {
        public QvxServerEventsBase(QvxCommandProxyFeedback feedback)
        {
            this.Feedback = feedback;
        }

        public QvxCommandProxyFeedback Feedback { get; private set; }

        public void SetFeedback(QvxCommandProxyFeedback feedback)
        {
            this.Feedback = feedback;
        }
    }
}
