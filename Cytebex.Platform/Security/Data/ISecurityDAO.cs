/*
 * Persistent data-access object that exposes stored keys and certificates through SecurityData.
 */
using Cytebex.Platform.Data;

namespace Cytebex.Platform.Security.Data
{
    public interface ISecurityDAO : IPersistantDAO
    {
        ISecurityData SecurityData { get; }

    }
}
