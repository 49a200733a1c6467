/*
 * Stored as a byte, so every value fits in one byte. Unknown takes 255, the largest byte value.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces.MsgCodes
{
    public enum AppMode : byte
    {
        App               = 0,
        Charger           = 1,
        MassStorage       = 2,
        Test              = 3,
        BlueLoader        = 4,
        Unknown           = 255
    };
}
