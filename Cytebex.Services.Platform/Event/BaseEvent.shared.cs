using Prism.Events;

namespace Cytebex.Services.Platform.Event
{
    /// <summary>
    /// Abstract implementation for Pub-Sub Event
    /// </summary>
    public class BaseEvent : PubSubEvent { }

    /// <summary>
    /// Abstract implementation for Pub-Sub Event (holder and delivery of data to subscribing event handler delegates)
    /// </summary>
    public class BaseEvent<T> : PubSubEvent<T> { }
}
