// Stands in for Prism (not served here): the events the platform library derives its BaseEvent
// classes from. Written from their callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Prism.Events
{
    /// <summary>
    /// The subscribers of one event. An action is held by a weak reference to its target unless
    /// the subscriber asks to keep it alive, so a subscriber that is collected drops out.
    /// </summary>
    public abstract class EventBase
    {
        #region Subscriptions

        private sealed class Subscription
        {
            private readonly Delegate strongAction;
            private readonly WeakReference weakTarget;
            private readonly MethodInfo method;
            private readonly Type delegateType;

            internal Subscription(Delegate action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Delegate filter)
            {
                ThreadOption = threadOption;
                Filter = filter;
                method = action.Method;
                delegateType = action.GetType();
                // A static method has no target to lose, so it is kept as it is.
                if (keepSubscriberReferenceAlive || action.Target == null)
                {
                    strongAction = action;
                }
                else
                {
                    weakTarget = new WeakReference(action.Target);
                }
            }

            internal ThreadOption ThreadOption { get; }

            internal Delegate Filter { get; }

            internal object Target => strongAction != null ? strongAction.Target : weakTarget.Target;

            internal bool Matches(Delegate action)
            {
                return method == action.Method && ReferenceEquals(Target, action.Target);
            }

            /// <summary>
            /// The action, or null once its target has been collected.
            /// </summary>
            internal Delegate Action()
            {
                if (strongAction != null)
                {
                    return strongAction;
                }
                object target = weakTarget.Target;
                return target == null ? null : Delegate.CreateDelegate(delegateType, target, method);
            }
        }

        private readonly List<Subscription> subscriptions = new List<Subscription>();

        internal void Add(Delegate action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Delegate filter)
        {
            lock (subscriptions)
            {
                subscriptions.Add(new Subscription(action, threadOption, keepSubscriberReferenceAlive, filter));
            }
        }

        internal void Remove(Delegate action)
        {
            lock (subscriptions)
            {
                int index = subscriptions.FindIndex(subscription => subscription.Matches(action));
                if (index >= 0)
                {
                    subscriptions.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Runs call(action, filter) for each live subscriber, where its thread option says, and
        /// drops the subscribers whose targets were collected.
        /// </summary>
        internal void Publish(Action<Delegate, Delegate> call)
        {
            var live = new List<(Delegate Action, Subscription Subscription)>();
            lock (subscriptions)
            {
                subscriptions.RemoveAll(subscription =>
                {
                    Delegate action = subscription.Action();
                    if (action != null)
                    {
                        live.Add((action, subscription));
                    }
                    return action == null;
                });
            }

            foreach (var (action, subscription) in live)
            {
                Action run = () => call(action, subscription.Filter);
                switch (subscription.ThreadOption)
                {
                    case ThreadOption.UIThread:
                        Device.BeginInvokeOnMainThread(run);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(run);
                        break;
                    default:
                        run();
                        break;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// An event without a payload.
    /// </summary>
    public class PubSubEvent : EventBase
    {
        /// <summary>
        /// Adds a subscriber; the same action may be added more than once.
        /// </summary>
        public void Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            Add(action, threadOption, keepSubscriberReferenceAlive, null);
        }

        /// <summary>
        /// Removes the first subscription of the same method on the same target.
        /// </summary>
        public void Unsubscribe(Action subscriber)
        {
            Remove(subscriber);
        }

        /// <summary>
        /// Calls every live subscriber.
        /// </summary>
        public void Publish()
        {
            Publish((action, filter) => ((Action)action)());
        }
    }

    /// <summary>
    /// An event that carries a payload to its subscribers.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        /// <summary>
        /// Adds a subscriber, called only for payloads that pass the filter when one is given.
        /// </summary>
        public void Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            Add(action, threadOption, keepSubscriberReferenceAlive, filter);
        }

        /// <summary>
        /// Removes the first subscription of the same method on the same target.
        /// </summary>
        public void Unsubscribe(Action<TPayload> subscriber)
        {
            Remove(subscriber);
        }

        /// <summary>
        /// Calls every live subscriber whose filter passes the payload.
        /// </summary>
        public void Publish(TPayload payload)
        {
            Publish((action, filter) =>
            {
                if (filter == null || ((Predicate<TPayload>)filter)(payload))
                {
                    ((Action<TPayload>)action)(payload);
                }
            });
        }
    }
}
