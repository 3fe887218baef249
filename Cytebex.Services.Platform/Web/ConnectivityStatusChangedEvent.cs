/*
 * A typed event that carries connectivity status change arguments through BaseEvent.
 */
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Event;

namespace Cytebex.Services.Platform.Web;

public class ConnectivityStatusChangedEvent : BaseEvent<ConnectivityStatusChangedEventArgs>
{
}
