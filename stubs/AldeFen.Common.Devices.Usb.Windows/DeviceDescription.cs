// Stand-in for the device itself (not available here): the JSON description of a simulated messenger, read from and written back to the file named in INREACH_DEVICE.
using System.Collections.Generic;

namespace AldeFen.Common.Devices.Usb.Windows
{
    public class DeviceDescription
    {
        public ushort VendorID;
        public ushort ProductID;
        public ushort VersionNumber;
        public ushort VersionMajor;
        public ushort VersionMinor;
        public ushort VersionRev;

        public string Company = "";
        public string ProductName = "";
        /// <summary>
        /// Empty when the unit holds no runnable firmware, so a restart leaves it in the bootloader.
        /// </summary>
        public string Firmware = "";
        public string GpsFirmware = "";
        public string Serial = "";
        public string Extra = "";

        public byte AppMode;
        public bool Bootloader;
        /// <summary>
        /// Total and unprotected flash blocks; null for a bootloader that does not answer the block
        /// count, which makes the host use 256-byte page writes.
        /// </summary>
        public int[] BlockCount;
        /// <summary>
        /// True for a unit whose bootloader takes no written chunk: it answers none, so the host
        /// gives up the write.
        /// </summary>
        public bool RefusesWrites;

        public List<DeviceTable> Tables = new List<DeviceTable>();
    }

    public class DeviceTable
    {
        public byte Id;
        public string Name;
        public byte Version;
        public List<string> Rows = new List<string>();
    }
}
