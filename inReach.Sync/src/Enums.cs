/*
 * Declares the sync status, step, device color and product type enums, plus the callback
 * signatures that sync code uses to report status, progress and errors.
 */
using inReach.Sync.Core;
using inReach.Sync.Resources;
using log4net;
using SyncRestClient.Models;
namespace inReach.Sync
{
    /// <summary>
    /// Application.SyncStatusChanged switches on these values; ReSync reaches only its
    /// exit-permission check.
    /// </summary>
    public enum SyncStatus
    {
        NotConnected,
        Connected,
        DetermingUpdates,
        PotentialAppUpdateAvailable,
        UpdateAvailable,
        SyncNeeded,
        ReSync,
        InstallingFirmware,
        PreparingFirmware,
        InstallProgressUpdate,
        Syncing,
        Complete,
        PossibleBrickedDevice,
        Restarting,
        NeedIMEI,
        NeedColor,
        ProductChanged,
        MapsStarted
    }

    /// <summary>
    /// data carries a payload for some statuses, such as ApplicationInfo for
    /// PotentialAppUpdateAvailable or a firmware response for UpdateAvailable.
    /// </summary>
    public delegate void SyncStatusChangedHandler(SyncStatus status, string message, object data = null);

    public enum SyncStep
    {
        Firmware,
        Contacts,
        Presets,
        QuickTexts,
        RemoveSyncData,
        Settings,
        DeviceCommands,
        Waypoints,
        Routes,
        Tracks,
        TimeStamp,
        Maps,
        FirmwareServerUpdate
    }
}
namespace inReach.Sync
{
    /// <summary>
    /// None is the cleared state, set again after every completed sync.
    /// </summary>
    public enum DeviceColor
    {
        None,
        Green,
        Blue
    }

    /// <summary>
    /// Member names are matched as text against a ProductChanged message, so renaming a member
    /// changes which messages map to it; Unknown is never matched there.
    /// </summary>
    public enum ProductType
    {
        Unknown,
        OneX,
        SE,
        Explorer,
        SE3,
        Explorer3,
        Mini
    }

    public delegate void ProgressUpdate(string key, int percentage);

    public delegate void DeviceStatusChange(SyncStatus status, string message = null, object data = null);

    public delegate void DeviceSyncErrorHandler(System.Exception ex);
    public delegate void SyncManagerErrorHandler(System.Exception ex);

    public delegate void IgnoreOneDeviceCycleHandler();

    public enum ItemSetType { Download, FileCopy }
}
