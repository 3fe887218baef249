/*
 * Wraps Prism event aggregation in publish, subscribe and unsubscribe calls, in payload-free forms
 * for BaseEvent and typed forms for BaseEvent<Payload>.
 */
using Prism.Events;
using System;

namespace Cytebex.Services.Platform.Event
{
    public interface IEvent
    {
        void Publish<Event>() where Event : BaseEvent, new();
        void Publish<Event, Payload>(Payload p) where Event : BaseEvent<Payload>, new();
        /// <summary>
        /// The defaults are publisher-thread delivery and no strong subscriber reference, matching
        /// Prism's own subscribe defaults.
        /// </summary>
        void Subscribe<Event>(Action subscriberAction, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false) where Event : BaseEvent, new();
        void Subscribe<Event, Payload>(Action<Payload> subscriberAction, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false, Predicate<Payload> filter = null) where Event : BaseEvent<Payload>, new();
        void Unsubscribe<Event>(Action subscriberAction) where Event : BaseEvent, new();
        void Unsubscribe<Event, Payload>(Action<Payload> subscriberAction) where Event : BaseEvent<Payload>, new();
    }
}
