// Stand-in for the web services' store: accounts, devices, firmware and maps, kept in one JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SyncRestClient;
using SyncRestClient.Models;

namespace SyncServer
{
    public class State
    {
        public List<Account> Accounts { get; set; } = new List<Account>();
        public List<Device> Devices { get; set; } = new List<Device>();
        public List<JObject> Applications { get; set; } = new List<JObject>();
        public List<FirmwareRecord> Firmware { get; set; } = new List<FirmwareRecord>();
        public Dictionary<string, List<PackageRecord>> PreloadMaps { get; set; } = new Dictionary<string, List<PackageRecord>>();
        public List<AppReportModel> Reports { get; set; } = new List<AppReportModel>();
        public List<JObject> EventLogs { get; set; } = new List<JObject>();

        public static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DateParseHandling = DateParseHandling.None,
            Converters = { new StringEnumConverter() }
        };

        public static State Load(string path)
        {
            return JsonConvert.DeserializeObject<State>(File.ReadAllText(path), Json);
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Json));
        }
    }

    public class Account
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool HasHunt { get; set; }
        public List<ContactModel> Contacts { get; set; } = new List<ContactModel>();
        public List<PresetMessageModel> Presets { get; set; } = new List<PresetMessageModel>();
        public List<QuickTextModel> QuickTexts { get; set; } = new List<QuickTextModel>();
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
        public List<Waypoint> Waypoints { get; set; } = new List<Waypoint>();
        public List<Route> Routes { get; set; } = new List<Route>();

        /// <summary>
        /// When each kind of data last changed on the account, by DataTypeEnum name (and "Settings").
        /// </summary>
        public Dictionary<string, DateTime> Modified { get; set; } = new Dictionary<string, DateTime>();
    }

    public class Device
    {
        public long Imei { get; set; }
        public string Owner { get; set; }
        public bool Provisioned { get; set; }
        public string Model { get; set; }
        public string Firmware { get; set; }
        public int? FirmwareRevId { get; set; }
        public int? TrackingInterval { get; set; }
        public int? TrackBlockVersion { get; set; }
        public DateTime? LastSynced { get; set; }

        /// <summary>
        /// When the device last confirmed it has each list ("Contacts", "QuickTexts", "Settings", ...).
        /// </summary>
        public Dictionary<string, DateTime> Synced { get; set; } = new Dictionary<string, DateTime>();

        /// <summary>
        /// Ids last handed to the device, so one that comes back missing was deleted there.
        /// </summary>
        public List<int> WaypointsOnDevice { get; set; } = new List<int>();
        public List<int> RoutesOnDevice { get; set; } = new List<int>();

        public List<DeviceCommandsModel> Commands { get; set; } = new List<DeviceCommandsModel>();
        public List<string> TrackBlocks { get; set; } = new List<string>();
        public List<PackageRecord> SelectedMaps { get; set; } = new List<PackageRecord>();
    }

    public class FirmwareRecord
    {
        public int FirmwareRevId { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public string File { get; set; }
        public DateTime ReleaseDate { get; set; }
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        public int VersionRev { get; set; }
    }

    public class PackageRecord
    {
        public string package_id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public int version { get; set; }
        public string[] files { get; set; }
    }
}
