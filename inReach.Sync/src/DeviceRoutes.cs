/*
 * Reads the device's route table into Route objects and replaces it with a new set of routes. It
 * works through a DeviceTracks instance because each route points at a track by TrackId. Routes
 * are read once in the constructor and kept in Routes; Write later uses that cached list to decide
 * which old route records and tracks to delete before inserting the new ones. Colors are 24-bit
 * hex strings in the model and packed 16-bit 5-6-5 values on the device, so converting between
 * them loses detail.
 */
using static Common.Devices.Sync.inReachSE;
using LumenWorks.Framework.IO.Csv;
using SyncRestClient.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace inReach.Sync
{

    /// <summary>
    /// Wrapper class that interprets routes from an inReach device and can write new routes to a device.
    /// </summary>
    public class DeviceRoutes
    {
        private readonly SyncDevice _device;
        private readonly DeviceTracks _tracks;
        /// <summary>
        /// Null until a successful read; the Routes getter hides that null from callers.
        /// </summary>
        private List<Route> _routes;

        private const byte SMALLEST_SUPPORTED_ROUTE_VERSION = 1;//We should never alter the smallest or largest version - only add new ones. That way if we continue to support the same largest version we can continue to sync to customers who are missing the table.
        private const byte LARGEST_SUPPORTED_ROUTE_VERSION = 1;

        public DeviceRoutes(DeviceTracks tracks)
        {
            _device = tracks.Device;
            _tracks = tracks;

            // When routes or tracks are unsupported nothing is read, and Routes stays empty.
            if (AreSupported())
            {
                Routes = GetRoutes();
            }
        }

        public bool AreSupported()
        {
            // Routes count as usable only when the route table version is in range and the track
            // table is also supported, since every route refers to a track.
            return _device.TableIsSupported(TableNames.Routes, SMALLEST_SUPPORTED_ROUTE_VERSION, LARGEST_SUPPORTED_ROUTE_VERSION) && _tracks.AreSupported();
        }

        public List<Route> Routes
        {
            // On an unloaded instance each get returns a new empty list, so callers never see
            // null, but anything added to that list is not kept.
            get { return _routes ?? new List<Route>(); }
            private set { _routes = value; }
        }

        public void Write(Route[] routes)
        {
            TableInfo routeTableInfo = _device.GetTable(TableNames.Routes);

            // Both table versions are checked before anything is deleted, so a version mismatch
            // throws while the device still holds its old routes.
            ValidateRouteTableVersion(routeTableInfo);
            _tracks.ValidateVersion();

            // Deletion is driven by the Routes list read at construction, not by a fresh read of
            // the table.
            DeleteExistingRoutes(routeTableInfo);

            Queue<string> routeCsv = new Queue<string>();

            // Tracks are written route by route inside this loop, each in its own batch, while all
            // route records wait in routeCsv for one batch at the end.
            for (int i = 0; i < routes.Length; i++)
            {
                EncodeRouteAndWriteTrack(routes[i], routeCsv);
            }

            // An empty queue, for example when every route is marked DeletedOnDevice, skips the
            // route table write.
            if (routeCsv.Count > 0)
            {
                _device.BatchTableWrite(routeTableInfo, routeCsv);
            }
        }

        private void EncodeRouteAndWriteTrack(Route route, Queue<string> routeCsv)
        {
            if (route.DeletedOnDevice) { return; }//Skip over this route as the client wants it removed from the device.
            EncodeRoute(route, routeCsv);
            // The route's track blocks arrive as one CRLF-separated string; DeviceTracks.Write
            // splits it into separate commands.
            WriteTracks(route.TrackBlocks);
        }

        private void EncodeRoute(Route route, Queue<string> routeCsv)
        {
            StringBuilder add = new StringBuilder();
            // Builds one insert record whose fields follow RouteTableColumns order, with Deleted
            // fixed at 0 and VisibleOnMap at 1. SyncId is written as its unsigned 32-bit value, so
            // -1 becomes 4294967295, and MapCsvToDeviceRoute casts it back to -1.
            add.Append("i,").Append((uint)route.SyncId)
            .Append(",").Append(route.TrackId)
            .Append(",").Append(SyncDevice.ToDeviceUtcString(route.CreatedDate))
            .Append(",").Append(SyncDevice.ToDeviceUtcString(route.ModifiedDate))
            .Append(",").Append(RgbTwentyFourBitToDeviceRgb(route.ColorHex))
            .Append(",").Append(RgbTwentyFourBitToDeviceRgb(route.BorderColorHex))
            .Append(",").Append(0)//Deleted
            .Append(",").Append(1)//VisibleOnMap
            .Append(",").Append(CsvTools.CsvEncodeString(route.Label))
             .Append("\r\n");
            routeCsv.Enqueue(add.ToString());
        }

        /// <summary>
        /// Packs a 24-bit color into 5-6-5 form by keeping the top 5, 6 and 5 bits of red, green
        /// and blue. Example: #FF8000 gives red 255, green 128 and blue 0, which become 31, 32 and
        /// 0, packed as 31&lt;&lt;11 + 32&lt;&lt;5 = 64512.
        /// </summary>
        private ushort RgbTwentyFourBitToDeviceRgb(string colorHex)
        {
            // A missing color is stored as 0, which reads back as #000000.
            if (string.IsNullOrWhiteSpace(colorHex))
            {
                return 0;
            }

            string hex;
            if (colorHex.StartsWith("#"))
            {
                hex = colorHex.Replace("#", "");
            }
            else if (!colorHex.StartsWith("0x"))
            {
                hex = colorHex.Replace("0x", "");
            }
            else
            {
                hex = colorHex;
            }


            // Text that is not valid hex makes Convert throw, which stops Write after the old
            // routes have already been deleted.
            uint intRgb = Convert.ToUInt32(hex, 16);

            // The byte cast keeps only the low 8 bits of each shifted value, which isolates one
            // channel.
            byte red = (byte)(intRgb >> 16);
            byte green = (byte)(intRgb >> 8);
            byte blue = (byte)intRgb;

            ushort r = EightBitColorToFiveBitColor(red);
            ushort g = EightBitColorToSixBitColor(green);
            ushort b = EightBitColorToFiveBitColor(blue);

            return (ushort)((r << 11) + (g << 5) + b);
        }

        private void WriteTracks(string trackBlocks)
        {
            _tracks.Write(trackBlocks);
        }

        private List<Route> GetRoutes()
        {
            TableInfo routeTableInfo = _device.GetTable(TableNames.Routes);
            ValidateRoutesTableVersion(routeTableInfo);

            string records = _device.ReadTable(routeTableInfo);

            List<Route> result = new List<Route>();

            // An empty table gives an empty list without creating a CSV reader.
            if (string.IsNullOrWhiteSpace(records)) { return result; }

            // The false argument tells CsvReader there is no header row, so the first line is read
            // as a route.
            CsvReader csv = new CsvReader(new System.IO.StringReader(records), false);
            while (csv.ReadNextRecord())
            {
                result.Add(MapCsvToDeviceRoute(csv));
            }

            return result;
        }

        private Route MapCsvToDeviceRoute(CsvReader csv)
        {
            // Parse throws on a non-numeric field, so one malformed row makes the whole read fail,
            // and with it the constructor.
            int deletedValue = int.Parse(csv[(int)RouteTableColumns.Deleted]);

            // SyncId and TrackId are parsed as unsigned and cast to int, which reverses the
            // unsigned write in EncodeRoute. Dates come back as round-trip "O" strings.
            return new Route()
            {
                SyncId = (int)uint.Parse(csv[(int)RouteTableColumns.Id]),
                TrackId = (int)uint.Parse(csv[(int)RouteTableColumns.TrackId]),

                CreatedDate = SyncDevice.ParseDate(csv[(int)RouteTableColumns.Created]).ToString("O"),
                ModifiedDate = SyncDevice.ParseDate(csv[(int)RouteTableColumns.Updated]).ToString("O"),

                ColorHex = DeviceRgbToHexString(csv[(int)RouteTableColumns.Color]),
                BorderColorHex = DeviceRgbToHexString(csv[(int)RouteTableColumns.BorderColor]),

                DeletedOnDevice = (deletedValue == 0 ? false : true),//Could just be a 0/1 mapped to boolean, but this is safer in case anything other than 0/1 somehow appears

                Label = csv[(int)RouteTableColumns.Name]
            };
        }

        /// <summary>
        /// Unpacks a 5-6-5 value and scales each channel back to 0-255. Example: 64512 splits into
        /// 31, 32 and 0, which scale to 255, 130 and 0 and give #FF8200, so #FF8000 does not
        /// survive a round trip.
        /// </summary>
        private string DeviceRgbToHexString(string deviceRgb)
        {
            var defaultColor = "#000000";

            if (string.IsNullOrWhiteSpace(deviceRgb))
            {
                return defaultColor;
            }

            ushort rgb = ushort.Parse(deviceRgb);

            ushort red = (byte)(rgb >> 11);
            ushort green = (byte)((rgb >> 5) & 0x3F);
            ushort blue = (byte)(rgb & 0x1F);

            ushort r = FiveBitColorToEightBitColor(red);
            ushort g = SixBitColorToEightBitColor(green);
            ushort b = FiveBitColorToEightBitColor(blue);
            return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }

        private ushort FiveBitColorToEightBitColor(ushort fiveBit)
        {
            // The arithmetic runs in float because the constants are float. Adding 0.5 before the
            // byte cast rounds to the nearest value instead of truncating: 16 gives 255*16/31 +
            // 0.5 = 132.1, so 132.
            return (byte)(MAX_EIGHT_BIT * fiveBit / MAX_FIVE_BIT + 0.5);
        }

        private ushort EightBitColorToFiveBitColor(ushort eightBit)
        {
            // Dividing by 8 drops the low 3 bits, so 200 becomes 25.
            return (ushort)(eightBit / 8);
        }

        private ushort SixBitColorToEightBitColor(ushort sixBit)
        {
            return (byte)(MAX_EIGHT_BIT * sixBit / MAX_SIX_BIT + 0.5);
        }

        private ushort EightBitColorToSixBitColor(ushort eightBit)
        {
            // Dividing by 4 drops the low 2 bits, so 128 becomes 32.
            return (ushort)(eightBit / 4);
        }

        /// <summary>
        /// Used on the read path. A table name that does not parse as TableNames throws with no
        /// version, and an out-of-range version throws with the version found.
        /// </summary>
        private void ValidateRoutesTableVersion(TableInfo routeTableInfo)
        {
            if (!Enum.TryParse(routeTableInfo.Name, out TableNames tableName))
            {
                throw new SyncDevice.UnsupportedTableVersion(null, TableNames.Routes);
            }

            if (routeTableInfo.Version < SMALLEST_SUPPORTED_ROUTE_VERSION || routeTableInfo.Version > LARGEST_SUPPORTED_ROUTE_VERSION)
            {
                throw new SyncDevice.UnsupportedTableVersion(routeTableInfo.Version, tableName);
            }
        }

        private void DeleteExistingRoutes(TableInfo routeTableInfo)
        {
            // The table is cleared in one call only when routes were read; then each route that
            // was read has its track deleted by TrackId.
            if (Routes.Count > 0)
            {
                _device.DeleteAllFromTable(routeTableInfo);
            }

            foreach (Route existingRoute in Routes)
            {
                _tracks.Delete(existingRoute.TrackId);
            }
        }

        /// <summary>
        /// Used on the write path; the range check itself is done by SyncDevice.
        /// </summary>
        private static void ValidateRouteTableVersion(TableInfo routeTableInfo)
        {
            SyncDevice.ValidateTableVersion(routeTableInfo, SMALLEST_SUPPORTED_ROUTE_VERSION, LARGEST_SUPPORTED_ROUTE_VERSION);
        }

        /// <summary>
        /// An empty route table counts as needing a sync, and so does any route the device has
        /// flagged as deleted; an unsupported device never needs one.
        /// </summary>
        public bool NeedsSync()
        {
            if (!AreSupported()) { return false; }
            if (Routes.Count == 0) { return true; }
            return Routes.Any(NeedsSync);
        }

        private bool NeedsSync(Route route)
        {
            return route.DeletedOnDevice;
        }

        /// <summary>
        /// Column positions within a route record; EncodeRoute writes its fields in this same
        /// order.
        /// </summary>
        private enum RouteTableColumns
        {
            Id = 0,
            TrackId,
            Created,
            Updated,
            Color,
            BorderColor,
            Deleted,
            VisibleOnMap,
            Name
        }



        private const float MAX_FIVE_BIT = 31.0f;
        private const float MAX_SIX_BIT = 63.0f;
        private const float MAX_EIGHT_BIT = 255.0f;
    }

}
