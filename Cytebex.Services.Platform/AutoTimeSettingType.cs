/*
 * Three-state value for the automatic time setting, with Unknown as the zero default.
 */
namespace Cytebex.Services.Platform
{
    public enum AutoTimeSettingType
    {
        Unknown = 0,
        Disabled,
        Enabled
    }
}
