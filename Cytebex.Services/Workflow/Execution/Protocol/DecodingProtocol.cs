using System;
using System.Collections.Generic;
using Cytebex.Services.Workflow.Data;
using Cytebex.Services.Workflow.Exceptions;

namespace Cytebex.Services.Workflow.Execution.Protocol
{
    /// <summary>
    /// Reads the values that EncodingProtocol writes, and the parts of a device response. Bytes that
    /// end before a value does throw DecodingException.
    /// </summary>
    public static class DecodingProtocol
    {
        #region Public Methods

        /// <summary>
        /// Reads the length field that starts at offset: one byte below 0x80, else 0x80 plus the
        /// count of big-endian bytes that follow.
        /// </summary>
        public static DimLength DecodeLength(byte[] data, int offset)
        {
            Require(data, offset, 1);
            if ((data[offset] & 0x80) == 0)
            {
                return new DimLength(1, data[offset]);
            }

            var count = data[offset] & 0x7F;
            Require(data, offset + 1, count);
            return new DimLength(1 + count, ReadNumber(data, offset + 1, count));
        }

        /// <summary>
        /// Reads the object id that starts at offset: one byte below 0x80, else two bytes with the
        /// top bit of the first cleared.
        /// </summary>
        public static DimObjectId DecodeObjectId(byte[] data, int offset = 0)
        {
            Require(data, offset, 1);
            if ((data[offset] & 0x80) == 0)
            {
                return new DimObjectId(1, data[offset]);
            }

            Require(data, offset, 2);
            return new DimObjectId(2, (ushort)(((data[offset] & 0x7F) << 8) | data[offset + 1]));
        }

        /// <summary>
        /// An attribute value read as a big-endian number, e.g. 01 02 gives 0x0102.
        /// </summary>
        public static ushort ConvertToUshort(byte[] value)
        {
            var number = ReadNumber(value, 0, value.Length);
            if (number > ushort.MaxValue)
            {
                throw new DecodingException($"Value {number} does not fit an object id");
            }

            return (ushort)number;
        }

        public static ResponseStatus DecodeResponseStatus(byte status) => (ResponseStatus)status;

        /// <summary>
        /// The reason byte that follows a failed status, or null when the response ends there.
        /// </summary>
        public static byte? DecodeFailureReason(byte[] response, int offset) => offset < response.Length ? response[offset] : (byte?)null;

        /// <summary>
        /// The attributes of a get response from offset to its end, each as object id, attribute id,
        /// length and value.
        /// </summary>
        public static List<DimAttribute> DecodeGetResponse(byte[] response, int offset)
        {
            var attributes = new List<DimAttribute>();
            while (offset < response.Length)
            {
                var objectId = DecodeObjectId(response, offset);
                offset += objectId.NumberOfBytesInLength;
                Require(response, offset, 1);
                var attributeId = response[offset++];
                var length = DecodeLength(response, offset);
                offset += length.NumberOfBytesInLength;
                Require(response, offset, length.Length);

                var value = new byte[length.Length];
                Array.Copy(response, offset, value, 0, value.Length);
                offset += value.Length;
                attributes.Add(new DimAttribute(objectId.ObjectId, attributeId, value));
            }

            return attributes;
        }

        /// <summary>
        /// A list attribute holding object ids, each singleEntrySize bytes wide.
        /// </summary>
        public static List<ushort> DecodeObjectIdDefinitionAttribute(byte[] value, int singleEntrySize)
        {
            if (singleEntrySize < 1 || value.Length % singleEntrySize != 0)
            {
                throw new DecodingException($"A list of {value.Length} bytes does not hold entries of {singleEntrySize} bytes");
            }

            var objectIds = new List<ushort>();
            for (var offset = 0; offset < value.Length; offset += singleEntrySize)
            {
                objectIds.Add(ConvertToUshort(value.AsSpan(offset, singleEntrySize).ToArray()));
            }

            return objectIds;
        }

        /// <summary>
        /// The device clock attribute, a big-endian count.
        /// </summary>
        public static long DecodeRealtimeClockAttribute(byte[] value) => ReadNumber(value, 0, value.Length);

        #endregion

        #region Private Methods

        private static void Require(byte[] data, int offset, long count)
        {
            if (offset < 0 || offset + count > data.Length)
            {
                throw new DecodingException($"{count} bytes are needed at offset {offset} of {data.Length}");
            }
        }

        private static long ReadNumber(byte[] data, int offset, int count)
        {
            if (count > 7)
            {
                throw new DecodingException($"A number of {count} bytes is too long");
            }

            long number = 0;
            for (var i = 0; i < count; i++)
            {
                number = (number << 8) | data[offset + i];
            }

            return number;
        }

        #endregion
    }
}
