/*
 * Distinguishes no network, Wi-Fi and cellular as the connection kind.
 */
namespace Cytebex.Services.Platform.Configuration
{
    public enum NetworkType
    {
        None,
        Wifi,
        Cellular
    }
}
