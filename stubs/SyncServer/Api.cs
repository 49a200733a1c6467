// Stand-in for the endpoints of the account and sync web services, as SyncRestClient calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyncRestClient;
using SyncRestClient.Models;

namespace SyncServer
{
    public partial class Server
    {
        private object Answer(HttpListenerRequest request, string baseUrl)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            var query = request.QueryString;
            string body = request.HttpMethod == "POST" ? new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd() : null;
            Account account;
            Device device;

            string file = path.StartsWith("/files/") ? FilePath(Uri.UnescapeDataString(path.Substring(7))) : null;
            if (request.HttpMethod == "GET" && file != null && File.Exists(file))
            {
                return File.ReadAllBytes(file);
            }

            switch (request.HttpMethod + " " + path)
            {
                case "GET /V1/SyncURL":
                    long imei;
                    device = long.TryParse(query["IMEI"], out imei) ? _state.Devices.FirstOrDefault(d => d.Imei == imei) : null;
                    if (device == null)
                    {
                        throw new Failure(HttpStatusCode.BadRequest, new WebApiError(ErrorCode.UnknownDeviceError, "No device has IMEI '" + query["IMEI"] + "'."));
                    }
                    return new SyncInfo { SyncURL = baseUrl, Provisioned = device.Provisioned };

                case "GET /V1/Application":
                    var application = _state.Applications.FirstOrDefault(a =>
                        string.Equals((string)a["Name"], query["name"], StringComparison.OrdinalIgnoreCase) &&
                        string.Equals((string)a["Platform"], query["platform"], StringComparison.OrdinalIgnoreCase));
                    if (application == null)
                    {
                        throw new Failure(HttpStatusCode.BadRequest, new WebApiError(ErrorCode.InternalError, "No application '" + query["name"] + "' for platform '" + query["platform"] + "'."));
                    }
                    var info = (JObject)application.DeepClone();
                    info["Location"] = FileUrl(baseUrl, (string)application["Location"]);
                    return info;

                case "GET /V1/Sync/Contacts":
                    return new ContactsResponseModel { Contacts = Owner(request, query["imei"], out device).Contacts };

                case "GET /V1/Sync/Presets":
                    return new PresetsResponseModel { Presets = Owner(request, query["imei"], out device).Presets };

                case "GET /V1/Sync/QuickTexts":
                    return new QuickTextsResponseModel { QuickTexts = Owner(request, query["imei"], out device).QuickTexts };

                case "GET /V1/Sync/Settings":
                    account = Owner(request, query["imei"], out device);
                    DateTime synced, changed;
                    bool pending = !device.Synced.TryGetValue("Settings", out synced) || (account.Modified.TryGetValue("Settings", out changed) && changed > synced);
                    return new JObject { ["Settings"] = JObject.FromObject(pending ? account.Settings : new Dictionary<string, string>()) };

                case "POST /V1/Sync/Contacts":
                case "POST /V1/Sync/Presets":
                case "POST /V1/Sync/QuickTexts":
                case "POST /V1/Sync/Settings":
                    Owner(request, query["imei"], out device);
                    if (query["synced"] == "true")
                    {
                        device.LastSynced = DateTime.UtcNow;
                        device.Synced[path.Substring("/V1/Sync/".Length)] = device.LastSynced.Value;
                        Save();
                    }
                    return null;

                case "GET /V1/Sync/Device":
                    device = CheckDevice(request, query["imei"], false, out account);
                    return new DeviceSync
                    {
                        Synced = device.LastSynced.HasValue,
                        LastSynced = device.LastSynced ?? DateTime.MinValue,
                        SyncData = account == null ? new List<DataTypeSyncHighwater>() : HighWater(account)
                    };

                case "POST /V1/Sync/Device":
                    Owner(request, query["imei"], out device);
                    return null;

                case "GET /V1/Sync/Plans":
                    device = CheckDevice(request, query["imei"], false, out account);
                    int interval;
                    if (int.TryParse(query["trackingInterval"], out interval) && device.TrackingInterval != interval)
                    {
                        device.TrackingInterval = interval;
                        Save();
                    }
                    return new DeviceCommandsResponseModel { DeviceCommands = device.Commands.Where(c => c.StatusCode != DeviceCommandStatusCode.Cancelled) };

                case "POST /V1/Sync/Plans":
                    device = CheckDevice(request, query["imei"], false, out account);
                    AcknowledgeCommands(device, JsonConvert.DeserializeObject<DeviceCommandsResponseModel>(body).DeviceCommands);
                    Save();
                    return null;

                case "POST /V1/Sync/Waypoints":
                    var waypoints = JsonConvert.DeserializeObject<JObject>(body, State.Json);
                    account = Owner(request, (string)waypoints["imei"], out device);
                    var mergedWaypoints = MergeWaypoints(account, device, waypoints["waypoints"].ToObject<Waypoint[]>());
                    Save();
                    return mergedWaypoints;

                case "POST /V1/Sync/Routes":
                    var routes = JsonConvert.DeserializeObject<JObject>(body, State.Json);
                    account = Owner(request, (string)routes["imei"], out device);
                    device.TrackBlockVersion = (int?)routes["trackBlockVersion"];
                    var mergedRoutes = MergeRoutes(account, device, routes["routes"].ToObject<Route[]>());
                    Save();
                    return mergedRoutes;

                case "GET /V1/Sync/Tracks":
                    Owner(request, query["imei"], out device);
                    var times = device.TrackBlocks.Select(BlockTime).Where(t => t.HasValue).ToList();
                    return new NewestTrackPointTime { Date = times.Count == 0 ? "" : times.Max().Value.ToString("u") };

                case "POST /V1/Sync/Tracks":
                    var tracks = JsonConvert.DeserializeObject<Tracks>(body);
                    Owner(request, tracks.imei.ToString(), out device);
                    var added = tracks.trackBlocks.Distinct().Except(device.TrackBlocks).ToList();
                    device.TrackBlocks.AddRange(added);
                    Save();
                    return new InsertTrackResponse { insertCount = added.Count };

                case "GET /V1/Sync/Firmware/Get":
                    device = FindDevice(query["imei"]);
                    int major;
                    var current = int.TryParse(query["major"], out major)
                        ? new Version(major, Number(query["minor"]), Number(query["revision"]))
                        : new Version(device.Firmware ?? "0.0.0");
                    var newest = Newest(_state.Firmware.Where(f => f.Model == device.Model));
                    return newest == null || VersionOf(newest) < current ? null : Describe(newest, baseUrl);

                case "GET /V1/Sync/Firmware/LatestFirmware":
                    var latest = Newest(_state.Firmware);
                    return latest == null ? null : Describe(latest, baseUrl);

                case "POST /V1/Sync/Firmware/Current":
                    device = CheckDevice(request, query["imei"], false, out account);
                    var version = new Version(Number(query["major"]), Number(query["minor"]), Number(query["revision"]));
                    int revId;
                    device.Firmware = version.ToString();
                    device.FirmwareRevId = int.TryParse(query["firmwareRevId"], out revId) ? revId
                        : _state.Firmware.Where(f => f.Model == device.Model && VersionOf(f) == version).Select(f => (int?)f.FirmwareRevId).FirstOrDefault();
                    Save();
                    return null;

                case "GET /V1/Sync/Maps/SelectedMaps":
                    Owner(request, query["imei"], out device);
                    return Packages(device.SelectedMaps, baseUrl);

                case "GET /V1/Sync/Maps/PreloadMaps":
                    device = CheckDevice(request, query["imei"], false, out account);
                    List<PackageRecord> preload;
                    return Packages(_state.PreloadMaps.TryGetValue(device.Model, out preload) ? preload : new List<PackageRecord>(), baseUrl);

                case "GET /V1/Sync/Maps/UserHasHunt":
                    CheckDevice(request, query["imei"], false, out account);
                    return account != null && account.HasHunt;

                case "POST /V1/Sync/Reset":
                    device = CheckDevice(request, query["imei"], false, out account);
                    device.LastSynced = null;
                    device.Synced.Clear();
                    device.WaypointsOnDevice.Clear();
                    device.RoutesOnDevice.Clear();
                    Save();
                    return null;

                case "POST /V1/App/Report":
                    Authenticate(request, false);
                    var report = JsonConvert.DeserializeObject<AppReportModel>(body);
                    report.ID = _state.Reports.Count + 1;
                    report.TimeOfReport = report.TimeOfReport ?? DateTimeOffset.UtcNow;
                    _state.Reports.Add(report);
                    Save();
                    return null;

                case "POST /V1/App/EventLog":
                    Authenticate(request, false);
                    var log = JsonConvert.DeserializeObject<JObject>(body, State.Json);
                    log["received"] = DateTime.UtcNow;
                    _state.EventLogs.Add(log);
                    Save();
                    return null;
            }
            throw new Failure(HttpStatusCode.NotFound, null);
        }

        private static int Number(string text)
        {
            int number;
            return int.TryParse(text, out number) ? number : 0;
        }

        private static Version VersionOf(FirmwareRecord firmware)
        {
            return new Version(firmware.VersionMajor, firmware.VersionMinor, firmware.VersionRev);
        }

        private static FirmwareRecord Newest(IEnumerable<FirmwareRecord> firmware)
        {
            return firmware.OrderByDescending(VersionOf).ThenByDescending(f => f.ReleaseDate).FirstOrDefault();
        }

        private FirmewareResponseModel Describe(FirmwareRecord firmware, string baseUrl)
        {
            return new FirmewareResponseModel
            {
                FirmwareRevId = firmware.FirmwareRevId,
                Name = firmware.Name,
                ReleaseDate = firmware.ReleaseDate,
                VersionMajor = firmware.VersionMajor,
                VersionMinor = firmware.VersionMinor,
                VersionRev = firmware.VersionRev,
                URL = FileUrl(baseUrl, firmware.File),
                CheckSum = Md5(firmware.File)
            };
        }

        private AvailableMapResponse Packages(IEnumerable<PackageRecord> packages, string baseUrl)
        {
            return new AvailableMapResponse
            {
                packages = packages.Select(p => new MapPackage
                {
                    package_id = p.package_id,
                    name = p.name,
                    type = p.type,
                    version = p.version,
                    files = p.files.Select(f => new MapFile
                    {
                        name = f,
                        url = FileUrl(baseUrl, f),
                        size = new FileInfo(FilePath(f)).Length,
                        md5_hash = Md5(f)
                    }).ToArray()
                }).ToArray()
            };
        }

        private static List<DataTypeSyncHighwater> HighWater(Account account)
        {
            var marks = new List<DataTypeSyncHighwater>();
            foreach (var modified in account.Modified)
            {
                DataTypeEnum type;
                if (Enum.TryParse(modified.Key, out type))
                {
                    marks.Add(new DataTypeSyncHighwater { DataType = type, LastModified = modified.Value });
                }
            }
            return marks;
        }

        /// <summary>
        /// Field 9 of a track block is its time; blocks without one are left out.
        /// </summary>
        private static DateTimeOffset? BlockTime(string block)
        {
            string[] fields = block.Split(',');
            DateTimeOffset time;
            if (fields.Length > 9 && DateTimeOffset.TryParse(fields[9], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time))
            {
                return time;
            }
            return null;
        }
    }
}
