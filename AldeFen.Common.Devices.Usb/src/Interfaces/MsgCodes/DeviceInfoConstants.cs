/*
 * Holds the vendor and product ID pairs that identify the supported devices.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces.MsgCodes
{
    public class DeviceInfoConstants
    {
        public const ushort AldeFenVendorID = 0x1163;
        public const ushort InReach2ProductID = 0x0300;

        public const ushort DorlerenVendorID = 0x091E;
        public const ushort InReachMiniProductId = 0x0B89;
    }
}
