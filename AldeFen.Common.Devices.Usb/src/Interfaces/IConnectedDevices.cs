/*
 * Contract for anything that can list the devices currently connected.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public interface IConnectedDevices
    {
        IDevice[] GetConnectedDevices();       
    }
}
