/*
 * Callback signature that receives an IDevice when a device connects.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public delegate void DeviceConnectedHandler(IDevice device);
}
