/*
 * Declares an empty class with only a parameterless constructor.
 */
namespace Cytebex.Services.Platform.Common.Utils
{
    public class EpochTimeUtil
    {
        public EpochTimeUtil()
        {
        }
    }
}
