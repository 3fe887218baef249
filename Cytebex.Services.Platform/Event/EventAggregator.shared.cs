using Prism.Events;
using System;
using System.Threading;

namespace Cytebex.Services.Platform.Event
{
    /// <summary>
    /// EventAggregator
    /// </summary>
    public class Event : IEvent
    {
        /// <summary>
        /// Singleton implementation
        /// </summary>
        private static Lazy<IEvent> instance = new Lazy<IEvent>(() => new Event(), LazyThreadSafetyMode.PublicationOnly);
        public static IEvent SharedInstance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// EventAggregator object
        /// </summary>
        private static IEventAggregator eventAggregator = new EventAggregator();

        /// <summary>
        /// Publish payload with event
        /// </summary>
        public void Publish<Event, Payload>(Payload p) where Event : BaseEvent<Payload>, new()
        {
            eventAggregator.GetEvent<Event>().Publish(p);
        }

        /// <summary>
        /// Publish an event
        /// </summary>
        public void Publish<Event>() where Event : BaseEvent, new()
        {
            eventAggregator.GetEvent<Event>().Publish();
        }

        /// <summary>
        /// Subscribe to an event, with an action as subscriber
        /// </summary>
        /// <typeparam name="Event"></typeparam>
        public void Subscribe<Event>(Action subscriberAction, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false) where Event : BaseEvent, new()
        {
            eventAggregator.GetEvent<Event>().Subscribe(subscriberAction, threadOption, keepSubscriberReferenceAlive);
        }

        /// <summary>
        /// Subscribe to an event, with an action as subscriber
        /// </summary>
        /// <typeparam name="Event"></typeparam>
        public void Subscribe<Event, Payload>(Action<Payload> subscriberAction, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false, Predicate<Payload> filter = null) where Event : BaseEvent<Payload>, new()
        {
            eventAggregator.GetEvent<Event>().Subscribe(subscriberAction, threadOption, keepSubscriberReferenceAlive, filter);
        }

        /// <summary>
        /// Unsubscribe to an event, with an action
        /// </summary>
        /// <typeparam name="Event"></typeparam>
        public void Unsubscribe<Event>(Action subscriberAction) where Event : BaseEvent, new()
        {
            eventAggregator.GetEvent<Event>().Unsubscribe(subscriberAction);
        }

        /// <summary>
        /// Unsubscribe to an event, with an action
        /// </summary>
        /// <typeparam name="Event"></typeparam>
        public void Unsubscribe<Event, Payload>(Action<Payload> subscriberAction) where Event : BaseEvent<Payload>, new()
        {
            eventAggregator.GetEvent<Event>().Unsubscribe(subscriberAction);
        }
    }
}
