// Stand-in for the maker's Windows USB layer (not available here): device arrival and removal events, raised by the simulated messenger.
using AldeFen.Common.Devices.Usb.Interfaces;

namespace AldeFen.Common.Devices.Usb.Windows
{
    public class DeviceChangedEventWindows : IDeviceChangedEvent
    {
        public event DeviceChangedHandler DeviceChange;

        public bool RaiseEvents { get; set; } = true;

        public DeviceChangedEventWindows()
        {
            SimulatedDevice.Changed += OnChanged;
        }

        private void OnChanged(string devicePath, DeviceChangeType type)
        {
            var handler = DeviceChange;
            if (RaiseEvents && handler != null)
                handler(devicePath, type);
        }

        public void Dispose()
        {
            SimulatedDevice.Changed -= OnChanged;
        }
    }
}
