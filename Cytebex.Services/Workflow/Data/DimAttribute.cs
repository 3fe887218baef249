/*
 * Holder of one attribute's mutable value, identified by an object id and attribute id that cannot
 * change.
 */
using Cytebex.Services.Platform.Common.Extensions;

namespace Cytebex.Services.Workflow.Data
{
    public class DimAttribute
    {
        public DimAttribute(ushort objectId, byte attributeId, byte[] value = null)
        {
            ObjectId = objectId;
            AttributeId = attributeId;
            Value = value;
        }

        public ushort ObjectId { get; }
        public byte AttributeId { get; }
        public byte[] Value { get; set; }

        /// <summary>
        /// The object id is formatted as hex, the attribute id as decimal, and the value as hex
        /// bytes.
        /// </summary>
        public override string ToString() => $"0x{ObjectId.AsHexString()}.{AttributeId} [{Value.AsHexString()}]";
    }
}
