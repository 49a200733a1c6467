/*
 * Names the stages a device can be in, from not connected through to complete.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public enum DeviceSyncState
    {
        NotConnected,
        DetermingUpdates,
        UpdateAvailable,
        SyncNeeded,
        InstallingFirmware,
        Syncing,
        Complete
    }
}
