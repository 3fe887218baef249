/*
 * Firmware update targets, with Juno as 0 and BleAgent as 1.
 */
namespace DordaTec
{
    internal enum UpdateFWAppCmd
    {
        Juno = 0,
        BleAgent = 1,
    }
}
