using System;
using System.Collections.Generic;
using System.Linq;

namespace Cytebex.Services.Workflow.Execution.Protocol
{
    /// <summary>
    /// Writes lengths and object ids in the form the transport protocol carries them; DecodingProtocol
    /// reads them back.
    /// </summary>
    public static class EncodingProtocol
    {
        #region Public Methods

        /// <summary>
        /// A length below 0x80 is one byte. A longer one is 0x80 plus the count of the big-endian
        /// bytes that follow, e.g. 300 gives 82 01 2C.
        /// </summary>
        public static byte[] EncodeLength(int length)
        {
            if (length < 0x80)
            {
                return new[] { (byte)length };
            }

            var bytes = new List<byte>();
            for (var value = length; value > 0; value >>= 8)
            {
                bytes.Insert(0, (byte)value);
            }

            bytes.Insert(0, (byte)(0x80 | bytes.Count));
            return bytes.ToArray();
        }

        /// <summary>
        /// An object id below 0x80 is one byte. A larger one is two big-endian bytes with the top bit
        /// of the first set, e.g. 0x1234 gives 92 34; ids above 0x7FFF cannot be carried.
        /// </summary>
        public static byte[] EncodeObjectId(ushort objectId)
        {
            if (objectId < 0x80)
            {
                return new[] { (byte)objectId };
            }

            if (objectId > 0x7FFF)
            {
                throw new ArgumentOutOfRangeException(nameof(objectId), objectId, "Object id does not fit in two bytes");
            }

            return new[] { (byte)(0x80 | (objectId >> 8)), (byte)objectId };
        }

        /// <summary>
        /// Encodes each object id on its own, in the given order.
        /// </summary>
        public static List<byte[]> EncodeObjectIds(IEnumerable<ushort> objectIds) => objectIds.Select(EncodeObjectId).ToList();

        #endregion
    }
}
