/*
 * Holds one block of bytes paired with a 32-bit unsigned address.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public class DataBlock
    {
        public uint Address;
        public byte[] Data;        
    }
}
