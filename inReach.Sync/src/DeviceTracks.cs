/*
 * Reads the device's track block table as raw text lines, and writes or deletes track blocks for
 * callers such as DeviceRoutes. The constructor that takes a date loads all blocks and picks out
 * high-detail blocks dated at or after that date; these decide NeedsSync. The constructor that
 * takes only a device loads nothing, so its lists stay empty. Every read, write and delete first
 * checks that the table version is 5.
 */
using static Common.Devices.Sync.inReachSE;
using System;
using System.Collections.Generic;
using System.Linq;

namespace inReach.Sync
{
    /// <summary>
    /// This class addresses tracks as found on the device
    /// </summary>
    public class DeviceTracks
    {
        /// <summary>
        /// High-detail blocks dated before this point are not reported as needing sync.
        /// </summary>
        private readonly DateTimeOffset _newestSyncedTrackPoint;
        private List<string> _blocks;
        private List<string> _highDetailTracksToSync;

        private const int SMALLEST_SUPPORTED_TRACK_VERSION = 5;
        private const int LARGEST_SUPPORTED_TRACK_VERSION = 5;

        public SyncDevice Device { get; private set; }

        private const int LAT_INDEX = 0;
        private const int LON_INDEX = 1;

        public DeviceTracks(SyncDevice device, DateTimeOffset newestSyncedTrackPoint)
        {
            Device = device;
            _newestSyncedTrackPoint = newestSyncedTrackPoint;
            if (AreSupported())
            {
                // Blocks must be loaded before the high-detail filter runs, because the filter
                // reads TrackBlocks.
                TrackBlocks = GetTrackBlocks();
                HighDetailTracksToSync = GetHighDetailTrackingThatNeedsSync();
            }
        }
        public DeviceTracks(SyncDevice device)
        {
            Device = device;
        }

        public bool AreSupported()
        {
            return Device.TableIsSupported(TableNames.TrackBlocks, SMALLEST_SUPPORTED_TRACK_VERSION, LARGEST_SUPPORTED_TRACK_VERSION);
        }


        public bool NeedsSync()
        {
            if (!AreSupported()) { return false; }
            // An instance built without a date never loads blocks, so this is false for it.
            return HighDetailTracksToSync.Count > 0;
        }

        private List<string> GetTrackBlocks()
        {
            TableInfo tracksTable = Device.GetTable(TableNames.TrackBlocks);

            SyncDevice.ValidateTableVersion(tracksTable, SMALLEST_SUPPORTED_TRACK_VERSION, LARGEST_SUPPORTED_TRACK_VERSION);

            string tracks = Device.ReadTable(tracksTable);

            if (string.IsNullOrWhiteSpace(tracks)) { return new List<string>(); }

            // Splitting on \n and trimming removes the \r of CRLF line endings, and blank lines
            // are dropped.
            return tracks
                .Split('\n')
                .Where(record => !string.IsNullOrWhiteSpace(record))
                .Select(record => record.Trim())
                .ToList();
        }

        internal void ValidateVersion()
        {
            TableInfo tracksTable = Device.GetTable(TableNames.TrackBlocks);

            SyncDevice.ValidateTableVersion(tracksTable, SMALLEST_SUPPORTED_TRACK_VERSION, LARGEST_SUPPORTED_TRACK_VERSION);
        }

        public List<string> TrackBlocks
        {
            get { return _blocks ?? new List<string>(); }
            set { _blocks = value; }
        }

        internal void Delete(int trackId)
        {
            // Nothing is sent when no blocks were loaded, which includes every instance built
            // without a date.
            if (TrackBlocks.Count == 0) { return; }

            TableInfo tracksTable = Device.GetTable(TableNames.TrackBlocks);
            SyncDevice.ValidateTableVersion(tracksTable, SMALLEST_SUPPORTED_TRACK_VERSION, LARGEST_SUPPORTED_TRACK_VERSION);
            System.Text.StringBuilder rm = new System.Text.StringBuilder();
            rm.Append("d,");
            rm.Append(trackId);
            rm.Append("\r\n");

            Queue<string> trackCommands = new Queue<string>();
            trackCommands.Enqueue(rm.ToString());

            Device.BatchTableWrite(tracksTable, trackCommands);
        }

        internal void Write(string trackBlocks)
        {
            TableInfo tracksTable = Device.GetTable(TableNames.TrackBlocks);
            SyncDevice.ValidateTableVersion(tracksTable, SMALLEST_SUPPORTED_TRACK_VERSION, LARGEST_SUPPORTED_TRACK_VERSION);

            // Each CRLF-separated block becomes its own command; empty pieces from doubled or
            // trailing CRLF are dropped.
            string[] trackBlocksArray = trackBlocks.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            Queue<string> trackCommands = new Queue<string>();
            foreach(string trackBlock in trackBlocksArray)
            {
                trackCommands.Enqueue(trackBlock);
            }

            Device.BatchTableWrite(tracksTable, trackCommands);
        }

        private List<string> GetHighDetailTrackingThatNeedsSync()
        {
            // Keeps blocks that start with 0,0 and are dated at or after the newest synced point;
            // a block dated exactly at that point is included.
            return TrackBlocks
                .Where(t => t.StartsWith("0,0"))//We're only talking about high detail tracks - which for now are always "0" for first two track point flags.
                .Where(t => GetDate(t) >= _newestSyncedTrackPoint)
                .ToList();
        }

        private DateTimeOffset GetDate(string trackBlock)
        {
            string[] trackCsvSpl = trackBlock.Split(',');
            // Column 9 holds the block's date. A blank date gives the default DateTimeOffset,
            // which is earlier than any real date, so the block is filtered out unless the newest
            // synced point is also the default.
            if (string.IsNullOrWhiteSpace(trackCsvSpl[9]))
            {
                return new DateTimeOffset();
            }

            return DateTimeOffset.Parse(trackCsvSpl[9]);
        }

        public List<string> HighDetailTracksToSync
        {
            // Returns a new empty list when nothing was loaded.
            get { return _highDetailTracksToSync ?? new List<string>(); }
            private set { _highDetailTracksToSync = value; }
        }
    }
}
