/*
 * Client for the sync web API, built on RestHttpClient. Each method joins a path constant with
 * query text built by string concatenation, then calls GetRequest or PostRequest with the expected
 * result type. Errors are parsed as SyncErrorModel, except the version and sync URL lookups, which
 * use WebApiError. GET queries are escaped again by the base class; POST queries go out as built.
 */
using inReach.Sync.Resources;
using log4net;
using Newtonsoft.Json;
using SyncRestClient.Models;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SyncRestClient
{
    public class SyncRestClient : RestHttpClient
    {
        /// <summary>
        /// Paths relative to the service URL; every one starts with "/".
        /// </summary>
        const string SYNCURL_URI = @"/V1/SyncURL";
        const string APPVERSION_URI = @"/V1/Application";
        const string CONTACTS_URI = @"/V1/Sync/Contacts";
        const string PRESETS_URI = @"/V1/Sync/Presets";
        const string QUICKTEXT_URI = @"/V1/Sync/QuickTexts";
        const string FIRMWARE_IMEI = @"/V1/Sync/Firmware/Get";
        const string FIRMWARE_LATEST = @"/V1/Sync/Firmware/LatestFirmware";
        const string FIRMWARE_UPDATE = @"/V1/Sync/Firmware/Current";
        const string DEVICE_URI = @"/V1/Sync/Device";
        const string REPORT_URI = @"/V1/App/Report";
        const string EVENTLOG_URI = @"/V1/App/EventLog";
        const string SETTINGS_URI = @"/V1/Sync/Settings";
        const string PLANS_URI = @"/V1/Sync/Plans";
        const string WAYPOINTS_URI = @"/V1/Sync/Waypoints";
        const string ROUTES_URI = @"/V1/Sync/Routes";
        const string TRACKS_URI = @"/V1/Sync/Tracks";
        const string MAPS_URI = @"/V1/Sync/Maps";
        const string RESET_URI = @"/V1/Sync/Reset";

        /// <summary>
        /// With no username, requests go out without Basic auth.
        /// </summary>
        public SyncRestClient(string serviceURL, string username = null, string password = null) : 
            base(serviceURL, username, password)
        {
        }

        #region Making Requests

        public ApplicationInfo GetLatestSyncAppVersionInfo(string application, string platform)
        {
            // Application and platform are joined in raw. GetRequest then escapes them, and a
            // comma in either value would split it into repeated keys.
            return GetRequest<ApplicationInfo, WebApiError>(APPVERSION_URI + @"?name=" + application + @"&platform=" + platform);
        }

        public SyncInfo GetSyncUrl(long? imei)
        {
            // A null imei sends "IMEI=" with an empty value.
            var imeiString = imei.HasValue ? imei.Value.ToString() : "";
           return GetRequest<SyncInfo, WebApiError>(SYNCURL_URI + @"?IMEI=" + imeiString);
        }

        public ContactsResponseModel GetContacts(long imei)
        {
            return GetRequest<ContactsResponseModel, SyncErrorModel>(CONTACTS_URI + "?imei=" + imei);
        }

        public PresetsResponseModel GetPresets(long imei)
        {
            return GetRequest<PresetsResponseModel, SyncErrorModel>(PRESETS_URI + "?imei=" + imei);
        }

        public QuickTextsResponseModel GetQuickTexts(long imei)
        {
            return GetRequest<QuickTextsResponseModel, SyncErrorModel>(QUICKTEXT_URI + "?imei=" + imei);
        }

        public FirmewareResponseModel GetFirmwareByIMEI(long imei, int? major = null, int? minor = null, int? revision = null, int? hMinor = null)
        {
            // Null version parts are joined as empty text. For example, imei 5 and major 2 with
            // the rest null give "?imei=5&major=2&minor=&revision=&hMinor=".
            return GetRequest<FirmewareResponseModel, SyncErrorModel>(FIRMWARE_IMEI + "?imei=" + imei + "&major=" + major + "&minor=" + minor + "&revision=" + revision + "&hMinor=" + hMinor);
        }

        public FirmewareResponseModel GetLatestNoDeviceInfo()
        {
            return GetRequest<FirmewareResponseModel, SyncErrorModel>(FIRMWARE_LATEST);
        }

        public void SubmitAppReport(AppReportModel report)
        {
            // Logging is off so the report's log file and stack trace stay out of the info log.
            PostRequest<object, SyncErrorModel>(REPORT_URI, report, false);
        }

        public void MarkFirmwareUpdated(long imei, int major, int minor, int revision, int? firmwareRevId = null)
        {
            // firmwareRevId is added only when it has a value. This query is not escaped, and the
            // "{}" body is sent as a JSON string.
            if (firmwareRevId.HasValue)
                PostRequest<object, SyncErrorModel>(FIRMWARE_UPDATE + "?imei=" + imei + "&major=" + major + "&minor=" + minor + "&revision=" + revision + "&firmwareRevId=" + firmwareRevId, "{}");
            else
                PostRequest<object, SyncErrorModel>(FIRMWARE_UPDATE + "?imei=" + imei + "&major=" + major + "&minor=" + minor + "&revision=" + revision , "{}");
        }

        public void CheckDeviceOwned(long imei)
        {
            // Posts to the device path; any result is discarded, so a failure shows only as an
            // exception.
            PostRequest<object, SyncErrorModel>(DEVICE_URI + "?imei=" + imei, "{}");
        }

        public void MarkDeviceContactsSynced(long imei)
        {
            // The synced=true flag marks contacts as delivered to the device.
            PostRequest<object, SyncErrorModel>(CONTACTS_URI + @"?synced=true&imei=" + imei, "{}");
        }

        public void MarkDeviceQuickTextsSynced(long imei)
        {
            PostRequest<object, SyncErrorModel>(QUICKTEXT_URI + @"?synced=true&imei=" + imei, "{}");
        }

        public void AcknowledgeDeviceCommands(long imei, DeviceCommandsResponseModel commands)
        {
            // Posts to the same path GetDeviceCommands reads from, with the commands as the JSON
            // body.
            PostRequest<object, SyncErrorModel>(PLANS_URI + @"?imei=" + imei, commands);
        }

        public DeviceSync GetDeviceSync(long imei)
        {
            return GetRequest<DeviceSync, SyncErrorModel>(DEVICE_URI + @"?imei=" + imei);
        }

        public SettingsModel GetSettings(long imei)
        {
            return GetRequest<SettingsModel, SyncErrorModel>(SETTINGS_URI + @"?imei=" + imei);
        }

        /// <summary>
        /// The synced=true flag marks settings as delivered to the device.
        /// </summary>
        public void MarkDeviceSettingsSynced(long imei)
        {
            PostRequest<object, SyncErrorModel>(SETTINGS_URI + @"?synced=true&imei=" + imei, "{}");
        }

        public DeviceCommandsResponseModel GetDeviceCommands(long imei, int? currentTrackingInterval)
        {
            // trackingInterval is sent only when the caller gives one.
            if (currentTrackingInterval != null)
                return GetRequest<DeviceCommandsResponseModel, SyncErrorModel>(PLANS_URI + @"?imei=" + imei + "&trackingInterval=" + currentTrackingInterval.Value);
            else
                return GetRequest<DeviceCommandsResponseModel, SyncErrorModel>(PLANS_URI + @"?imei=" + imei);
        }

        public bool UserHasHunt(long imei)
        {
            // The response body must be a JSON true or false.
            return GetRequest<bool, SyncErrorModel>(MAPS_URI + @"/UserHasHunt?imei=" + imei);
        }

        public Waypoint[] UpdateWaypoints(long imei, Waypoint[] waypoints)
        {
            // Null becomes an empty array, so the body always holds "waypoints":[] and never null.
            // The anonymous object's member names become the JSON keys imei and waypoints.
            waypoints = waypoints ?? new Waypoint[] { };
            return PostRequest<Waypoint[], SyncErrorModel>(WAYPOINTS_URI, new { imei, waypoints });
        }

        public Route[] UpdateRoutes(long imei, int trackBlockVersion, Route[] routes)
        {
            // Null becomes an empty array. The body keys are imei, trackBlockVersion and routes.
            routes = routes ?? new Route[] { };
            return PostRequest<Route[], SyncErrorModel>(ROUTES_URI, new { imei, trackBlockVersion, routes });

        }

        public AvailableMapResponse GetMapUrls(long imei)
        {
            // Lists the maps selected for the device.
            return GetRequest<AvailableMapResponse, SyncErrorModel>(MAPS_URI + @"/SelectedMaps?imei=" + imei);
        }

        public AvailableMapResponse GetPreloadMapUrls(long imei)
        {
            // Lists preload maps and always asks for world maps as well.
            return GetRequest<AvailableMapResponse, SyncErrorModel>(MAPS_URI + @"/PreloadMaps?imei=" + imei + @"&alwaysIncludeWorldMaps=true");
        }

        public void InsertTracks(Tracks tracks)
        {
            var response = PostRequest<InsertTrackResponse, SyncErrorModel>(TRACKS_URI, tracks);

            // Reads tracks.imei for the log line, so tracks must not be null here.
            _log.Debug(string.Format("Inserted {0} tracks for device {1}", response.insertCount, tracks.imei));
        }

        public DateTimeOffset GetNewestTrackPointTime(long imei)
        {
            var response = GetRequest<NewestTrackPointTime, SyncErrorModel>(TRACKS_URI + @"?imei=" + imei);

            // A blank date falls back to the Unix epoch at offset zero. The same fallback is used
            // in the catch when parsing fails.
            if (string.IsNullOrWhiteSpace(response.Date))
                return new DateTimeOffset(1970, 1, 1, 0, 0, 0, 0, new TimeSpan(0));

            try
            {
                // Parsed with the invariant culture. A string with no offset takes the local time
                // zone offset.
                return DateTimeOffset.Parse(response.Date, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return new DateTimeOffset(1970, 1, 1, 0, 0, 0, 0, new TimeSpan(0));
            }
        }

        public void PostEventLog(string log, long? imei)
        {
            // Logging is off so the log text is not copied into the info log. A null imei goes out
            // as JSON null.
            PostRequest<object, SyncErrorModel>(EVENTLOG_URI, new { log, imei }, false);
        }

        public void FactoryReset(long imei)
        {
            // With null content the POST body is empty.
            PostRequest<object, SyncErrorModel>(RESET_URI + "?imei=" + imei, null);
        }
        #endregion

    }
}
