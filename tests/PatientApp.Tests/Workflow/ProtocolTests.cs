/*
 * Checks the protocol's length and object-id encodings against fixed bytes and decodes them back.
 * For lengths, it also checks how many bytes the decoder consumed and that a truncated length
 * throws.
 */
using System.Linq;
using Cytebex.Services.Workflow.Exceptions;
using Cytebex.Services.Workflow.Execution.Protocol;
using Xunit;

namespace Tests.Workflow
{
    public class ProtocolTests
    {
        /// <summary>
        /// 5 fits the short form in one byte; 300 is 0x012C, so it takes 0x82, meaning two length
        /// bytes follow, then 0x01 0x2C.
        /// </summary>
        [Theory]
        [InlineData(5, new byte[] { 0x05 })]
        [InlineData(300, new byte[] { 0x82, 0x01, 0x2C })]
        public void LengthEncodesAndDecodesBack(int length, byte[] encoded)
        {
            Assert.Equal(encoded, EncodingProtocol.EncodeLength(length));

            // A leading 0x60 byte with offset 1 checks that decoding starts at the given position.
            var decoded = DecodingProtocol.DecodeLength(new byte[] { 0x60 }.Concat(encoded).ToArray(), 1);
            Assert.Equal(length, decoded.Length);
            Assert.Equal(encoded.Length, decoded.NumberOfBytesInLength);
            // Dropping the last byte must throw; for 5 that leaves an empty array.
            Assert.Throws<DecodingException>(() => DecodingProtocol.DecodeLength(encoded.Take(encoded.Length - 1).ToArray(), 0));
        }

        /// <summary>
        /// 0x12 fits one byte; 0x1234 takes two, the first being 0x80 | 0x12 = 0x92, marking the
        /// two-byte form.
        /// </summary>
        [Theory]
        [InlineData(0x12, new byte[] { 0x12 })]
        [InlineData(0x1234, new byte[] { 0x92, 0x34 })]
        public void ObjectIdEncodesAndDecodesBack(ushort objectId, byte[] encoded)
        {
            Assert.Equal(encoded, EncodingProtocol.EncodeObjectId(objectId));

            var decoded = DecodingProtocol.DecodeObjectId(encoded);
            Assert.Equal(objectId, decoded.ObjectId);
            Assert.Equal(encoded.Length, decoded.NumberOfBytesInLength);
        }
    }
}
