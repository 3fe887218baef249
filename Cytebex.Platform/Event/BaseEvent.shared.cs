namespace Cytebex.Platform.Event
{
    using Prism.Events;

    /// <summary>
    /// A new type of event based upon PubSubEvent.
    /// It has no type restraints on the subscriber action and will allow the same event
    /// type to be passed around with differing typed data.
    /// </summary>
    public class BaseEvent : PubSubEvent { }

    /// <summary>
    /// The generic type of the event
    /// </summary>
    public class BaseEvent<T> : PubSubEvent<T> { }
}
