/*
 * Wraps publish and subscribe over Prism event types, with one overload set for events without a
 * payload and one for events that carry a Payload value.
 */
using Prism.Events;
using System;
namespace Cytebex.Platform.Event
{
    public interface IEvent
    {
        void Publish<Event>() where Event : BaseEvent, new();
        void Publish<Event, Payload>(Payload p) where Event : BaseEvent<Payload>, new();

        /// <summary>
        /// Defaults to the publisher's thread. With keepSubscriberReferenceAlive false, Prism holds
        /// the subscriber weakly, so it can be garbage collected while still subscribed.
        /// </summary>
        void Subscribe<Event>(Action subscriberAction, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false) where Event : BaseEvent, new();
        /// <summary>
        /// When a filter is given, Prism runs the action only for payloads the predicate accepts.
        /// </summary>
        void Subscribe<Event, Payload>(Action<Payload> subscriberAction, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false, Predicate<Payload> filter = null) where Event : BaseEvent<Payload>, new();

        /// <summary>
        /// Prism matches by delegate, so pass the same action that was subscribed.
        /// </summary>
        void Unsubscribe<Event>(Action subscriberAction) where Event : BaseEvent, new();
        void Unsubscribe<Event, Payload>(Action<Payload> subscriberAction) where Event : BaseEvent<Payload>, new();
    }
}
