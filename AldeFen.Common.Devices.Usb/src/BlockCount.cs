/*
 * Holds two public integer block counts: total and unprotected.
 */
namespace AldeFen.Common.Devices.Usb
{
    public class BlockCount
    {
        public int totalBlocks, unprotectedBlocks;
    }
}
