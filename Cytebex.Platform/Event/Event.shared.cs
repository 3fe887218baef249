/*
 * Wraps one process-wide Prism event aggregator behind a lazily built shared instance. Callers
 * publish and subscribe by naming a BaseEvent type, with or without a payload. Every method asks
 * the aggregator for the event of that type, which Prism creates on first request and returns
 * again afterwards, so publishers and subscribers meet through the type alone. The aggregator is a
 * static field, so separately constructed Event objects still share the same subscriptions.
 */
namespace Cytebex.Platform.Event
{
    using System;

    using Prism.Events;

    public class Event : IEvent
    {
        public static IEvent SharedInstance
        {
            get
            {
                return instance.Value;
            }
        }

        /// <summary>
        /// PublicationOnly may run the factory more than once when threads race, but only the first
        /// published result is kept. The aggregator is static, so a discarded extra instance loses
        /// no subscriptions.
        /// </summary>
        private static Lazy<IEvent> instance = new Lazy<IEvent>(() => new Event(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        private static IEventAggregator eventAggregator = new EventAggregator();

        public void Publish<Event, Payload>(Payload p) where Event : BaseEvent<Payload>, new()
        {
            eventAggregator.GetEvent<Event>().Publish(p);
        }

        public void Publish<Event>() where Event : BaseEvent, new()
        {
            eventAggregator.GetEvent<Event>().Publish();
        }

        /// <summary>
        /// By default the handler runs synchronously on the publishing thread and is held by a weak
        /// reference. A subscriber that nothing else references can therefore be collected and stop
        /// receiving events.
        /// </summary>
        public void Subscribe<Event>(Action subscriberAction, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false)
            where Event : BaseEvent, new()
        {
            eventAggregator.GetEvent<Event>().Subscribe(subscriberAction, threadOption, keepSubscriberReferenceAlive);
        }

        public void Subscribe<Event, Payload>(Action<Payload> subscriberAction, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false, Predicate<Payload> filter = null)
            where Event : BaseEvent<Payload>, new()
        {
            // When a filter is given, the handler runs only for payloads the predicate accepts.
            eventAggregator.GetEvent<Event>().Subscribe(subscriberAction, threadOption, keepSubscriberReferenceAlive, filter);
        }

        public void Unsubscribe<Event>(Action subscriberAction)
            where Event : BaseEvent, new()
        {
            // Removal matches the delegate, so pass the same delegate that was subscribed.
            eventAggregator.GetEvent<Event>().Unsubscribe(subscriberAction);
        }

        public void Unsubscribe<Event, Payload>(Action<Payload> subscriberAction)
            where Event : BaseEvent<Payload>, new()
        {
            eventAggregator.GetEvent<Event>().Unsubscribe(subscriberAction);
        }
    }
}
