/*
 * Routes event objects to subscribers registered for the event's type. Subscribers are kept in one
 * list per type, stored as object in a dictionary keyed by typeof(TEvent), and cast back on each
 * use. Publish calls each handler synchronously, in subscription order. Lookup uses the generic
 * type argument exactly, so subscribers to a base event type are not reached by publishing a
 * derived type.
 */
using System;
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Utilities.EventAggregator.Events;

namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator
{
    public class EventAggregator : IEventAggregator
    {
        /// <summary>
        /// Created lazily by the first Subscribe. Until then Publish and Unsubscribe do nothing.
        /// </summary>
        private Dictionary<Type, object> _subscribersCollection;

        public void Publish<TEvent>(TEvent message) where TEvent : EventBase
        {
            if (this._subscribersCollection != null && this._subscribersCollection.ContainsKey(typeof(TEvent)))
            {
                // The stored value is always a List created for this same TEvent, so the pattern
                // match succeeds whenever the key exists.
                if (this._subscribersCollection[typeof(TEvent)] is IList<ISubscriber<TEvent>> subscribers)
                {
                    foreach (var subscriber in subscribers)
                    {
                        subscriber.Handler(message);
                    }
                }
            }
        }

        /// <summary>
        /// Subscribing the same subscriber twice adds it twice, and it is then called twice per
        /// Publish.
        /// </summary>
        public void Subscribe<TEvent>(ISubscriber<TEvent> subscriber) where TEvent : EventBase
        {
            if (this._subscribersCollection == null)
            {
                this._subscribersCollection = new Dictionary<Type, object>();
            }

            IList<ISubscriber<TEvent>> subscribers;

            if (this._subscribersCollection.ContainsKey(typeof(TEvent)))
            {
                subscribers = this._subscribersCollection[typeof(TEvent)] as IList<ISubscriber<TEvent>>;
            }
            else
            {
                subscribers = new List<ISubscriber<TEvent>>();
                _subscribersCollection.Add(typeof(TEvent), subscribers);
            }

            if (subscribers != null)
            {
                subscribers.Add(subscriber);
            }
        }

        public void Unsubscribe<TEvent>(ISubscriber<TEvent> subscriber) where TEvent : EventBase
        {
            if (this._subscribersCollection != null && this._subscribersCollection.ContainsKey(typeof(TEvent)))
            {
                if (this._subscribersCollection[typeof(TEvent)] is IList<ISubscriber<TEvent>> subscribers)
                {
                    // List.Remove drops only the first matching occurrence, and an absent
                    // subscriber is ignored.
                    subscribers.Remove(subscriber);
                }
            }
        }
    }
}
