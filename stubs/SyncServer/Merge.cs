// Stand-in for the sync service's merging of what a device sends into the account's waypoints, routes and commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SyncRestClient.Models;
using static SyncRestClient.Models.Waypoint;

namespace SyncServer
{
    public partial class Server
    {
        /// <summary>
        /// What the device changed (field by field, as its sync status tells), added or hid changes
        /// the account's copy; one handed to the device before and now missing was deleted there.
        /// Ids never change. Answers the account's whole list, hidden ones flagged.
        /// </summary>
        private static Waypoint[] MergeWaypoints(Account account, Device device, Waypoint[] fromDevice)
        {
            bool changed = false;
            var seen = new HashSet<int>();
            foreach (var waypoint in fromDevice)
            {
                seen.Add(waypoint.SyncId);
                var status = waypoint.SyncStatus;
                var mine = account.Waypoints.FirstOrDefault(w => w.SyncId == waypoint.SyncId);
                if (mine == null)
                {
                    // Unchanged and handed out before: the account has deleted it since.
                    if (waypoint.HiddenOnDevice || (status == SyncStatusEnum.Synchronized && device.WaypointsOnDevice.Contains(waypoint.SyncId)))
                    {
                        continue;
                    }
                    mine = new Waypoint { SyncId = waypoint.SyncId, CreateDate = waypoint.CreateDate };
                    account.Waypoints.Add(mine);
                    status = SyncStatusEnum.Unsynchronized;
                }
                if (!waypoint.HiddenOnDevice && status == SyncStatusEnum.Synchronized)
                {
                    continue;
                }
                mine.HiddenOnDevice |= waypoint.HiddenOnDevice;
                if (status == SyncStatusEnum.SymbolNotSynced || status == SyncStatusEnum.Unsynchronized)
                {
                    mine.IconIndex = waypoint.IconIndex;
                }
                if (status == SyncStatusEnum.LocationNotSynced || status == SyncStatusEnum.Unsynchronized)
                {
                    mine.Latitude = waypoint.Latitude;
                    mine.Longitude = waypoint.Longitude;
                }
                if (status == SyncStatusEnum.LabelNotSynced || status == SyncStatusEnum.Unsynchronized)
                {
                    mine.Name = waypoint.Name;
                }
                mine.ModifiedDate = waypoint.ModifiedDate ?? DateTime.UtcNow.ToString("o");
                changed = true;
            }
            changed |= account.Waypoints.RemoveAll(w => !w.HiddenOnDevice && device.WaypointsOnDevice.Contains(w.SyncId) && !seen.Contains(w.SyncId)) > 0;
            account.Waypoints.ForEach(w => w.SyncStatus = SyncStatusEnum.Synchronized);
            device.WaypointsOnDevice = account.Waypoints.Where(w => !w.HiddenOnDevice).Select(w => w.SyncId).ToList();
            if (changed)
            {
                account.Modified[DataTypeEnum.Waypoints.ToString()] = DateTime.UtcNow;
            }
            return account.Waypoints.ToArray();
        }

        /// <summary>
        /// As for waypoints; a route changed on the device carries a later modified date and brings
        /// its label and colours. The device sends no track blocks, so a route made there is kept
        /// without any.
        /// </summary>
        private static Route[] MergeRoutes(Account account, Device device, Route[] fromDevice)
        {
            bool changed = false;
            var seen = new HashSet<int>();
            foreach (var route in fromDevice)
            {
                seen.Add(route.SyncId);
                var mine = account.Routes.FirstOrDefault(r => r.SyncId == route.SyncId);
                if (mine == null)
                {
                    if (route.DeletedOnDevice || device.RoutesOnDevice.Contains(route.SyncId))
                    {
                        continue;
                    }
                    mine = new Route { SyncId = route.SyncId, TrackId = route.TrackId, CreatedDate = route.CreatedDate, TrackBlocks = "" };
                    account.Routes.Add(mine);
                }
                if (route.DeletedOnDevice)
                {
                    changed |= !mine.DeletedOnDevice;
                    mine.DeletedOnDevice = true;
                }
                else if (mine.ModifiedDate == null || Time(route.ModifiedDate) > Time(mine.ModifiedDate))
                {
                    mine.Label = route.Label;
                    mine.ColorHex = route.ColorHex;
                    mine.BorderColorHex = route.BorderColorHex;
                    mine.ModifiedDate = route.ModifiedDate;
                    changed = true;
                }
            }
            changed |= account.Routes.RemoveAll(r => !r.DeletedOnDevice && device.RoutesOnDevice.Contains(r.SyncId) && !seen.Contains(r.SyncId)) > 0;
            device.RoutesOnDevice = account.Routes.Where(r => !r.DeletedOnDevice).Select(r => r.SyncId).ToList();
            if (changed)
            {
                account.Modified[DataTypeEnum.Routes.ToString()] = DateTime.UtcNow;
            }
            return account.Routes.ToArray();
        }

        private static DateTimeOffset Time(string date)
        {
            return string.IsNullOrEmpty(date) ? DateTimeOffset.MinValue : DateTimeOffset.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// A completed command is done and dropped; a cancelled one is kept with its error and no
        /// longer offered; any other result is kept to be sent again.
        /// </summary>
        private static void AcknowledgeCommands(Device device, IEnumerable<DeviceCommandsModel> results)
        {
            foreach (var result in results ?? new DeviceCommandsModel[0])
            {
                var command = device.Commands.FirstOrDefault(c => c.TransactionId == result.TransactionId);
                if (command == null)
                {
                    continue;
                }
                if (result.StatusCode == DeviceCommandStatusCode.Completed)
                {
                    device.Commands.Remove(command);
                }
                else
                {
                    command.StatusCode = result.StatusCode;
                    command.ErrorMsg = result.ErrorMsg;
                }
            }
        }
    }
}
