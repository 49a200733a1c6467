namespace SyncDesk.Wpf
{
    /// <summary>
    /// Where the maps step stands for the main window; only MapsInProgress shows the maps panel.
    /// </summary>
    public enum MapSyncUIStatus
    {
        MapsNotStarted,
        MapsInProgress,
        MapsComplete
    }
}
