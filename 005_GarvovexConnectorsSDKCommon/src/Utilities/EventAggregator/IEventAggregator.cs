using Garvovex.Connectors.SDK.Common.Utilities.EventAggregator.Events;

namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator
{
    /// <summary>
    /// Interface used to agregate events.
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Publish a given event with message.
        /// </summary>
        /// <typeparam name="TEvent">Event type</typeparam>
        /// <param name="message">Message to associate with the event.</param>
        void Publish<TEvent>(TEvent message) where TEvent: EventBase;

        /// <summary>
        /// Subscribe to the given event.
        /// </summary>
        /// <param name="subscriber">Subscriber to handle event.</param>
        /// <typeparam name="TEvent">Event type</typeparam>
        void Subscribe<TEvent>(ISubscriber<TEvent> subscriber) where TEvent : EventBase;

        /// <summary>
        /// Unsubscribe the subscriber to the event.
        /// </summary>
        /// <param name="subscriber">Subscriber to handle event.</param>
        /// <typeparam name="TEvent">Event type</typeparam>
        void Unsubscribe<TEvent>(ISubscriber<TEvent> subscriber) where TEvent : EventBase;
    }
}
