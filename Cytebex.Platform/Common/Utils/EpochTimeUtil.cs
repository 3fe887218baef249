/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Cytebex.Platform.Common.Utils
{
    public class EpochTimeUtil
    {
        public EpochTimeUtil()
        {
        }
    }
}
