/*
 * The base for data stores that save their state, synchronously or asynchronously.
 */
using System.Threading.Tasks;

namespace Cytebex.Platform.Data
{
    public interface IPersistantDAO
    {
        void Save();
        Task SaveAsync();
    }
}
