using static Common.Devices.Sync.inReachSE;
using LumenWorks.Framework.IO.Csv;
using SyncRestClient.Models;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static SyncRestClient.Models.Waypoint;

namespace inReach.Sync
{
    /// <summary>
    /// This class is for reading & writing waypoints to an inReach device.
    /// </summary>
    public class DeviceWaypoints
    {
        private readonly SyncDevice _device;

        //We should never alter the smallest or largest version - only add new ones. That way if we continue to support the same largest version we can continue to sync to customers who are missing
        //the table version for min/max. That way we don't have to constantly implement the same behavior for every version and we can still be moving forward,
        //assuming the device Min and Max are supported by the app.
        private const byte SMALLEST_SUPPORTED_WAYPOINT_VERSION = 3;
        private const byte LARGEST_SUPPORTED_WAYPOINT_VERSION = 3;
      

        /// <summary>
        /// Columns for the waypoint table. The order for waypoints table is: 
        /// (Id,SyncState,Hidden,Symbol,Latitude,Longitude,CreatedDate,UpdatedDate,Name)
        /// </summary>
        private enum WaypointTableColumns
        {
            Id = 0,
            SyncState,
            Hidden,
            Symbol,
            Latitude,
            Longitude,
            CreatedDate,
            UpdatedDate,
            Name
        }

        private Waypoint[] _waypoints;

        /// <summary>
        /// An unsupported table leaves Waypoints unset, and the getter then returns an empty array.
        /// </summary>
        public DeviceWaypoints(SyncDevice device)
        {
            _device = device;
            if (AreSupported())
            {
                Waypoints = GetWaypoints();
            }
        }

        public bool AreSupported()
        {
            return _device.TableIsSupported(TableNames.Waypoints, SMALLEST_SUPPORTED_WAYPOINT_VERSION, LARGEST_SUPPORTED_WAYPOINT_VERSION);
        }

        /// <summary>
        /// An empty table counts as needing sync, as does any hidden waypoint or one with a sync
        /// state other than None.
        /// </summary>
        public bool NeedsSync()
        {
            if (!AreSupported()) { return false; }
            if (Waypoints.Length == 0) { return true; }
            return Waypoints.Any(NeedsSync);
        }

        /// <summary>
        /// The table is cleared before writing, so if the batch write fails the device is left with
        /// no waypoints.
        /// </summary>
        public void WriteWaypoints(Waypoint[] waypoints)
        {
            TableInfo waypointTableInfo = _device.GetTable(TableNames.Waypoints);

            ValidateWaypointTableVersion(waypointTableInfo);

            //All existing waypoints on the device are deleted and then all the given waypoints are written to the device.
            _device.DeleteAllFromTable(waypointTableInfo);
            if (waypoints.Length == 0)
            {
                //All waypoints have been deleted from the device. Nothing else required.
                return;
            }
            //Waypoints:[] does not mean "return all waypoints", it means there are no waypoints
            Queue<string> queueWaypointCommands = new Queue<string>();
            foreach (Waypoint waypoint in waypoints)
            {
                EncodeWaypointRecord(waypoint, queueWaypointCommands);
            }

            // Hidden waypoints are skipped, so the queue can be empty even when the input is not.
            if (queueWaypointCommands.Count > 0)
            {
                _device.BatchTableWrite(waypointTableInfo, queueWaypointCommands);
            }
        }

        private Waypoint[] GetWaypoints()
        {
            TableInfo waypointTableInfo = _device.GetTable(TableNames.Waypoints);

            ValidateWaypointTableVersion(waypointTableInfo);

            string records = _device.ReadTable(waypointTableInfo);

            List<Waypoint> waypoints = new List<Waypoint>();

            if (string.IsNullOrWhiteSpace(records)) { return waypoints.ToArray(); }

            CsvReader csv = new CsvReader(new StringReader(records), false);
            while (csv.ReadNextRecord())
            {
                waypoints.Add(MapCsvToWaypoint(csv));
            }

            return waypoints.ToArray();
        }

        private Waypoint MapCsvToWaypoint(CsvReader csv)
        {
            // Hidden, Symbol, Id and the coordinates throw on malformed text. A sync state that
            // fails to parse silently becomes the default enum value.
            int hiddenValue = int.Parse(csv[(int)WaypointTableColumns.Hidden]);

            Enum.TryParse(csv[(int)WaypointTableColumns.SyncState], out SyncStatusEnum syncStatusEnum);

            return new Waypoint()
            {
                SyncId = (int)uint.Parse(csv[(int)WaypointTableColumns.Id]),

                SyncStatus = syncStatusEnum,

                IconIndex = int.Parse(csv[(int)WaypointTableColumns.Symbol]),
                HiddenOnDevice = (hiddenValue == 0 ? false : true),//Could just be a 0/1 mapped to boolean, but this is safer in case anything other than 0/1 somehow appears
                Latitude = decimal.Parse(csv[(int)WaypointTableColumns.Latitude], NumberFormatInfo.InvariantInfo),
                Longitude = decimal.Parse(csv[(int)WaypointTableColumns.Longitude], NumberFormatInfo.InvariantInfo),
                CreateDate = ParseNullableDate(csv[(int)WaypointTableColumns.CreatedDate]),
                ModifiedDate = ParseNullableDate(csv[(int)WaypointTableColumns.UpdatedDate]),
                Name = csv[(int)WaypointTableColumns.Name]
            };
        }

        /// <summary>
        /// Blank or unparsable dates give null instead of throwing, unlike the route date parsing.
        /// </summary>
        private string ParseNullableDate(string date)
        {
            DateTimeOffset? result = SyncDevice.ParseNullableDate(date);
            if (result == null) { return null; }
            return result.Value.ToString("O");
        }

        private static void ValidateWaypointTableVersion(TableInfo waypointTableInfo)
        {
            SyncDevice.ValidateTableVersion(waypointTableInfo, SMALLEST_SUPPORTED_WAYPOINT_VERSION, LARGEST_SUPPORTED_WAYPOINT_VERSION);
        }

        private void EncodeWaypointRecord(Waypoint waypoint, Queue<string> queueWaypointCommands)
        {
            if(waypoint.HiddenOnDevice)
            {
                return;
            }

            StringBuilder add = new StringBuilder();
            // Sync state and hidden are always written as 0. Coordinates keep at most eight
            // decimals and drop trailing zeros; a zero coordinate is written as 0.
            add.Append("i").Append(",")
                .Append((uint)waypoint.SyncId).Append(",")
                .Append(0).Append(",")
                .Append(0).Append(",")
                .Append(waypoint.IconIndex).Append(",")
                .Append(waypoint.Latitude.ToString("0.########", CultureInfo.InvariantCulture.NumberFormat)).Append(",")
                .Append(waypoint.Longitude.ToString("0.########", CultureInfo.InvariantCulture.NumberFormat)).Append(",")
                .Append(SyncDevice.ToDeviceUtcString(waypoint.CreateDate))
                .Append(",")
                .Append(SyncDevice.ToDeviceUtcString(waypoint.ModifiedDate))
                .Append(",")
                .Append(CsvTools.CsvEncodeString(waypoint.Name));
            queueWaypointCommands.Enqueue(add.ToString());
        }

        private static bool NeedsSync(Waypoint waypointFromDevice)
        {
            return waypointFromDevice.HiddenOnDevice || waypointFromDevice.SyncStatus != SyncStatusEnum.Synchronized;
        }

        public Waypoint[] Waypoints
        {
            get { return _waypoints ?? new Waypoint[0]; }
            private set { _waypoints = value; }
        }

    }
}
