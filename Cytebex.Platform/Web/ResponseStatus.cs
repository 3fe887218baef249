/*
 * Outcome categories for a web call; Successful is explicitly zero, the enum's default value.
 */
namespace Cytebex.Platform.Web
{
    public enum ResponseStatus
    {
        Successful = 0,
        Error,
        ServerUnavailable,
        NetworkUnavailable,
        Canceled,
        InternalServerError,
    }
}
