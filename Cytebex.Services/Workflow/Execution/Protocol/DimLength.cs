/*
 * Result of decoding a length field: the decoded length together with how many bytes the encoded
 * field took up.
 */
namespace Cytebex.Services.Workflow.Execution.Protocol
{
    public class DimLength
    {
        public DimLength(int numberOfBytesInLength, long length)
        {
            NumberOfBytesInLength = numberOfBytesInLength;
            Length = length;
        }

        public int NumberOfBytesInLength { get; }
        public long Length { get; }

        public override string ToString() => $"DimLength [NumberOfBytesInLength={NumberOfBytesInLength} Length={Length}]";
    }
}
