/*
 * Internal contract that fills count ulong entries of buffer starting at index.
 */
namespace Cytebex.Services.Platform.Azure
{
    internal interface IRandomNumberBatchGenerator
    {
        void NextBatch(ulong[] buffer, int index, int count);
    }
}
