// Stand-in for the maker's Windows USB layer (not available here): device arrival and removal events.
using AldeFen.Common.Devices.Usb.Interfaces;

namespace AldeFen.Common.Devices.Usb.Windows
{
    public class DeviceChangedEventWindows : IDeviceChangedEvent
    {
        public event DeviceChangedHandler DeviceChange;

        public bool RaiseEvents { get; set; }

        public void Dispose()
        {
        }
    }
}
