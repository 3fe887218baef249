/*
 * Event type that carries ConnectivityStatusChangedEventArgs through BaseEvent and adds no
 * members.
 */
using Cytebex.Platform.Configuration;
using Cytebex.Platform.Event;

namespace Cytebex.Platform.Web
{
    public class ConnectivityStatusChangedEvent : BaseEvent<ConnectivityStatusChangedEventArgs>
    {
    }
}
