using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
	/// Event publisher that indicates whether secure connection has been established or not
	/// Publisher includes the secure connection args boolean ie if the connection is secure or not
	/// </summary>
	public class SecureConnectedEvent : BaseEvent<SecureConnectedArgs>
    {
    }
}
