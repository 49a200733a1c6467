/*
 * Contract for starting up mass-storage handling and ejecting a given drive.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public interface IMassStorageManager
    {
        void Init();
        void Eject(System.IO.DriveInfo drive);
    }
}
