using Garvovex.Connectors.SDK.Common.Utilities.EventAggregator.Events;

namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator
{
    /// <summary>
    /// Interface for a subscriber that handles events.
    /// </summary>
    /// <typeparam name="TEvent"></typeparam>
    public interface ISubscriber<in TEvent> where TEvent : EventBase
    {
        /// <summary>
        /// Handle a subscribed event.
        /// </summary>
        /// <param name="message">Associated message.</param>
        void Handler(TEvent message);
    }
}
