// Stand-in for the maker's Windows USB layer (not available here): the list of attached HID devices, which holds the simulated messenger described by the file named in INREACH_DEVICE.
using System;
using System.IO;
using AldeFen.Common.Devices.Usb.Interfaces;

namespace AldeFen.Common.Devices.Usb.Windows
{
    public class ConnectedDevices : IConnectedDevices
    {
        public IDevice[] GetConnectedDevices()
        {
            var file = Environment.GetEnvironmentVariable("INREACH_DEVICE");
            if (String.IsNullOrEmpty(file) || !File.Exists(file))
                return new IDevice[0];
            var device = SimulatedDevice.Get(Path.GetFullPath(file));
            return device.Present ? new IDevice[] { device } : new IDevice[0];
        }
    }
}
