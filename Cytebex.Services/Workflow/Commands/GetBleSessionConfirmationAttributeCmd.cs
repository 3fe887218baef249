/*
 * Standard command that extracts an object id and an attribute id from its payload, only for
 * display in ToString.
 */
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Workflow.Execution.Protocol;

namespace Cytebex.Services.Workflow.Commands
{
    public class GetBleSessionConfirmationAttributeCmd : StandardCmd
    {
        public GetBleSessionConfirmationAttributeCmd(byte requestType, byte[] payload) : base(requestType, payload)
        {
            // With more than two bytes, bytes 0 and 1 form an encoded object id that the protocol
            // decoder unpacks, and byte 2 is the attribute id. Otherwise byte 0 is the object id
            // and byte 1 the attribute id. A payload shorter than two bytes throws
            // IndexOutOfRangeException.
            if (payload.Length > 2)
            {
                var objectId = new byte[2];
                objectId[0] = payload[0];
                objectId[1] = payload[1];
                ObjectId = DecodingProtocol.DecodeObjectId(objectId).ObjectId;
                AttributeId = payload[2];
            }
            else
            {
                ObjectId = payload[0];
                AttributeId = payload[1];
            }
        }

        public ushort ObjectId { get; }

        public byte AttributeId { get; }

        public override string ToString() => $"GetBleSessionConfirmationAttributeCmd[ObjectId=0x{ObjectId.AsHexString()} AttributeId={AttributeId}]";
    }
}
