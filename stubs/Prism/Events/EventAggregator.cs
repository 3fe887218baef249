// Stands in for Prism (not served here): the event hub that the platform library's Event service
// wraps. Written from its callers.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    /// <summary>
    /// Where a subscriber's action runs.
    /// </summary>
    public enum ThreadOption
    {
        /// <summary>At once, on the thread that publishes.</summary>
        PublisherThread,
        /// <summary>Queued to Xamarin.Forms' main thread.</summary>
        UIThread,
        /// <summary>On a thread pool thread.</summary>
        BackgroundThread
    }

    /// <summary>
    /// Hands out one instance of each event type.
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// The single instance of TEventType in this aggregator, made on first use.
        /// </summary>
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// Keeps one instance of each event type.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();

        /// <inheritdoc/>
        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out EventBase existing))
                {
                    existing = new TEventType();
                    events.Add(typeof(TEventType), existing);
                }
                return (TEventType)existing;
            }
        }
    }
}
