/*
 * Plain data holder for a device's version numbers, where the hardware minor number is optional.
 */
namespace inReach.Sync
{
    public class DeviceVersionInfo
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Revision { get; set; }
        public int? HardwareMinor { get; set; }
    }
}
