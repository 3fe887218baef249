/*
 * Starting seed values for a 16-bit CRC; each name echoes its hex value.
 */
namespace DordaTec
{
    public enum InitialCrc
    {
        Zero   = 0x0000,
        xFFFF  = 0xFFFF,
        x1D0F  = 0x1D0F,
    }
}
