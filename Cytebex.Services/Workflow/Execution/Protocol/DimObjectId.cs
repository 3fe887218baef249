/*
 * A decoded object id together with the number of bytes its encoding took up;
 * GetBleSessionConfirmationAttributeCmd reads only ObjectId.
 */
using Cytebex.Services.Platform.Common.Extensions;

namespace Cytebex.Services.Workflow.Execution.Protocol
{
    public class DimObjectId
    {
        public DimObjectId(int numberOfBytesInLength, ushort objectId)
        {
            NumberOfBytesInLength = numberOfBytesInLength;
            ObjectId = objectId;
        }

        public int NumberOfBytesInLength { get; }
        public ushort ObjectId { get; }

        public override string ToString() => $"DimObjectId [NumberOfBytesInLength={NumberOfBytesInLength} ObjectId=0x{ObjectId.AsHexString()}]";
    }
}
