// Stand-in for the maker's Windows USB layer (not available here): ejecting the device's drive, which unmounts it and sends the simulated messenger back to app mode.
using System.IO;
using AldeFen.Common.Devices.Usb.Interfaces;

namespace AldeFen.Common.Devices.Usb.Windows.MassStorage
{
    public class MassStorageManager : IMassStorageManager
    {
        public void Init()
        {
        }

        public void Eject(DriveInfo drive)
        {
            SimulatedDevice.Eject(drive.Name);
        }
    }
}
