/*
 * Names the supported platforms; the default value zero is ANDROID, not UNKNOWN.
 */
namespace PatientApp.Data.Enums
{
    public enum PlatformEnum
    {
        ANDROID,

        IOS,

        UWP,

        UNKNOWN
    }
}
