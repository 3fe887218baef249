/*
 * Checks that hex parses in either letter case, that odd length gives an empty array, and that
 * bytes format as uppercase pairs joined by spaces.
 */
using DordaTec;
using Xunit;

namespace Tests.Dorda
{
    public class UtilitiesTests
    {
        [Fact]
        public void HexStringParsesEitherCaseAndRefusesOddLength()
        {
            Assert.Equal(new byte[] { 0x0A, 0xFF }, Utilities.StringToByteArray("0aFF"));
            Assert.Empty(Utilities.StringToByteArray("0aF"));
            Assert.Equal("0A FF", Utilities.ByteArrayToHexString(new byte[] { 0x0A, 0xFF }));
        }
    }
}
