/*
 * Lists the host operating systems, with zero meaning unknown.
 */
namespace AldeFen.Common.Devices.Usb
{
    public enum Platform
    {
        UNKNOWN = 0,
        WINDOWS = 1,
        OSX = 2
    }
}
