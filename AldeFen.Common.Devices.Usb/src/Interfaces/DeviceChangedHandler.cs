/*
 * Reports a device path together with whether that device was added or removed.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public enum DeviceChangeType
    {
        DeviceAdded,
        DeviceRemoved
    }

    public delegate void DeviceChangedHandler(string devicePath, DeviceChangeType type);
}
