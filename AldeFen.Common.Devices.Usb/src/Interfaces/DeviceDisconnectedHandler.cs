/*
 * Callback signature that receives only the path of a disconnected device.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public delegate void DeviceDisconnectedHandler(string devicePath);
}
