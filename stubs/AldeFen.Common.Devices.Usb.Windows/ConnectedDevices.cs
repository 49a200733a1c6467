// Stand-in for the maker's Windows USB layer (not available here): the list of attached HID devices.
using AldeFen.Common.Devices.Usb.Interfaces;

namespace AldeFen.Common.Devices.Usb.Windows
{
    public class ConnectedDevices : IConnectedDevices
    {
        public IDevice[] GetConnectedDevices()
        {
            return new IDevice[0];
        }
    }
}
