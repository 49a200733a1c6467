using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SyncRestClient;
using SyncRestClient.Models;
using Xunit;

namespace SyncDesk.Tests
{
    /// <summary>
    /// Runs the web services' stand-in on a copy of tests/data/server-state.json for the class.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Url = "http://localhost:53540";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "syncserver-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;
        private readonly StringBuilder _errors = new StringBuilder();

        public ServerFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "SyncDesk.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            if (Listening())
            {
                throw new InvalidOperationException("Something already listens on " + Url + "; stop it first.");
            }
            string data = Path.Combine(root, "tests", "data");
            Directory.CreateDirectory(Path.Combine(_dir, "files"));
            foreach (var file in Directory.GetFiles(Path.Combine(data, "files")))
            {
                File.Copy(file, Path.Combine(_dir, "files", Path.GetFileName(file)));
            }
            StatePath = Path.Combine(_dir, "server-state.json");
            File.Copy(Path.Combine(data, "server-state.json"), StatePath);

            string exe = Path.Combine(root, "stubs", "SyncServer", "bin", "Debug", "net48", "SyncServer.exe");
            _server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + StatePath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _server.OutputDataReceived += (s, e) => { lock (Requests) Requests.Add(e.Data); };
            _server.ErrorDataReceived += (s, e) => _errors.AppendLine(e.Data);
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            for (int i = 0; i < 200 && !Listening(); i++)
            {
                if (_server.HasExited)
                {
                    throw new InvalidOperationException("The stand-in stopped: " + _errors);
                }
                Thread.Sleep(100);
            }
        }

        public string StatePath { get; private set; }

        /// <summary>
        /// The requests the stand-in has answered, one line each ("POST /V1/Sync/Reset?imei=... -> 200").
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public JObject State
        {
            get { return JObject.Parse(File.ReadAllText(StatePath)); }
        }

        public JToken Device(long imei)
        {
            return State["Devices"].Single(d => (long)d["Imei"] == imei);
        }

        private static bool Listening()
        {
            try
            {
                using (new TcpClient("localhost", 53540))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        private const long Se3a = 300434030000010;
        private const long Explorer3a = 300434030000020;
        private const long Unassigned = 300434030000030;
        private const long Others = 300434030000040;
        private readonly ServerFixture _fixture;

        public ServerTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        private static SyncRestClient.SyncRestClient Client(string password = "pw1")
        {
            return new SyncRestClient.SyncRestClient(ServerFixture.Url, "walker@example.com", password);
        }

        private static string Md5(byte[] bytes)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLower();
            }
        }

        [Fact]
        public void AccountApiPointsAtItselfAndKnowsTheAppVersion()
        {
            var account = new SyncRestClient.SyncRestClient(ServerFixture.Url);

            var info = account.GetSyncUrl(Se3a);
            var mac = account.GetLatestSyncAppVersionInfo("SyncApp", "Mac");
            var unknown = Assert.Throws<ServerError>(() => account.GetSyncUrl(300434039999999));

            Assert.Equal(ServerFixture.Url, info.SyncURL);
            Assert.True(info.Provisioned);
            Assert.Equal(new Version(3, 2, 1, 4), mac.Version);
            Assert.Equal(ServerFixture.Url + "/files/SyncApp-Mac.dmg", mac.Location);
            Assert.Equal(ErrorCode.UnknownDeviceError, ((WebApiError)unknown.Error).Code);
        }

        [Fact]
        public void ListsAreTheOwningAccounts()
        {
            var contacts = Client().GetContacts(Explorer3a).Contacts.ToList();

            Assert.Equal(new[] { "Maria", "Tom" }, contacts.Select(c => c.FirstName));
            Assert.Equal(new[] { AddressType.Email, AddressType.SMS, AddressType.inReach }, contacts[0].Addresses.Select(a => a.Type).ToArray());
            Assert.Equal("maria@msg.example.com", contacts[0].Addresses[2].Address);
            Assert.Equal(3, Client().GetPresets(Explorer3a).Presets.Count());
            Assert.Equal("All OK.", Client().GetQuickTexts(Explorer3a).QuickTexts.Last().Text);
        }

        [Fact]
        public void MarkingSyncedIsKeptUntilAReset()
        {
            var client = Client();
            Assert.False(client.GetDeviceSync(Explorer3a).Synced);
            Assert.Equal("10", client.GetSettings(Explorer3a).Settings["24"]);

            client.MarkDeviceContactsSynced(Explorer3a);
            client.MarkDeviceSettingsSynced(Explorer3a);
            var synced = client.GetDeviceSync(Explorer3a);

            Assert.True(synced.Synced);
            Assert.InRange(synced.LastSynced, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(new DateTime(2026, 10, 2, 18, 0, 0), synced.SyncData.Single(h => h.DataType == DataTypeEnum.Presets).LastModified);
            Assert.Empty(client.GetSettings(Explorer3a).Settings);
            Assert.NotNull((DateTime?)_fixture.Device(Explorer3a)["Synced"]["Contacts"]);

            client.FactoryReset(Explorer3a);

            Assert.False(client.GetDeviceSync(Explorer3a).Synced);
            Assert.Equal("10", client.GetSettings(Explorer3a).Settings["24"]);
        }

        [Fact]
        public void WaypointMergeTakesWhatTheDeviceChangedAddedHidOrDeleted()
        {
            var client = Client();
            var handedOut = client.UpdateWaypoints(Se3a, new Waypoint[0]);
            Assert.Equal(new[] { 1, 2, 3 }, handedOut.Select(w => w.SyncId));

            var renamed = handedOut[0];
            renamed.SyncStatus = Waypoint.SyncStatusEnum.LabelNotSynced;
            renamed.Name = "North Trailhead";
            renamed.IconIndex = 44;
            var hidden = handedOut[1];
            hidden.HiddenOnDevice = true;
            var added = new Waypoint { SyncId = 40, SyncStatus = Waypoint.SyncStatusEnum.Unsynchronized, Name = "Spring", IconIndex = 3, Latitude = 47.51m, Longitude = -121.77m };
            var merged = client.UpdateWaypoints(Se3a, new[] { renamed, hidden, added }).ToDictionary(w => w.SyncId);

            Assert.Equal(new[] { 1, 2, 40 }, merged.Keys.OrderBy(k => k));
            Assert.Equal("North Trailhead", merged[1].Name);
            Assert.Equal(1, merged[1].IconIndex);
            Assert.True(merged[2].HiddenOnDevice);
            Assert.Equal(47.51m, merged[40].Latitude);
            Assert.All(merged.Values, w => Assert.Equal(Waypoint.SyncStatusEnum.Synchronized, w.SyncStatus));
        }

        [Fact]
        public void RouteMergeKeepsIdsAndTrackBlocks()
        {
            var client = Client();
            var handedOut = client.UpdateRoutes(Se3a, 5, new Route[0]).ToDictionary(r => r.SyncId);
            string loopBlocks = handedOut[1].TrackBlocks;
            Assert.StartsWith("i,101,0,0,", loopBlocks);

            var loop = handedOut[1];
            var ridge = handedOut[2];
            loop.TrackBlocks = ridge.TrackBlocks = null;
            loop.Label = "Short Loop";
            loop.ModifiedDate = "2026-12-01T10:00:00.0000000+00:00";
            ridge.DeletedOnDevice = true;
            var merged = client.UpdateRoutes(Se3a, 5, new[] { loop, ridge }).ToDictionary(r => r.SyncId);

            Assert.Equal("Short Loop", merged[1].Label);
            Assert.Equal(101, merged[1].TrackId);
            Assert.Equal(loopBlocks, merged[1].TrackBlocks);
            Assert.True(merged[2].DeletedOnDevice);
        }

        [Fact]
        public void TracksAreStoredOnceAndTheNewestTimeAnswered()
        {
            var client = Client();
            string stored = (string)_fixture.Device(Se3a)["TrackBlocks"][0];
            Assert.Equal(new DateTimeOffset(2026, 11, 20, 8, 30, 0, TimeSpan.Zero), client.GetNewestTrackPointTime(Se3a));

            client.InsertTracks(new Tracks
            {
                imei = Se3a,
                tableVersion = 5,
                trackBlocks = new[] { stored, stored.Replace("2026-11-20T08:30:00Z", "2026-11-21T09:15:00Z") }
            });

            Assert.Equal(new DateTimeOffset(2026, 11, 21, 9, 15, 0, TimeSpan.Zero), client.GetNewestTrackPointTime(Se3a));
            Assert.Equal(2, _fixture.Device(Se3a)["TrackBlocks"].Count());
        }

        [Fact]
        public void DeviceCommandsAreOfferedUntilCompletedOrCancelled()
        {
            var client = Client();
            var commands = client.GetDeviceCommands(Se3a, 10);
            var command = commands.DeviceCommands.Single();
            Assert.Equal(new byte[] { 7, 1 }.Concat(Encoding.ASCII.GetBytes("i,24,30")), command.DeviceData);

            command.StatusCode = DeviceCommandStatusCode.Cancelled;
            command.ErrorMsg = "busy";
            client.AcknowledgeDeviceCommands(Se3a, commands);
            Assert.Empty(client.GetDeviceCommands(Se3a, 10).DeviceCommands);
            Assert.Equal("busy", (string)_fixture.Device(Se3a)["Commands"].Single()["ErrorMsg"]);
            Assert.Equal(10, (int)_fixture.Device(Se3a)["TrackingInterval"]);

            command.StatusCode = DeviceCommandStatusCode.Completed;
            client.AcknowledgeDeviceCommands(Se3a, commands);
            Assert.Empty(_fixture.Device(Se3a)["Commands"]);
        }

        [Fact]
        public void FirmwareIsTheNewestForTheHardwareAndServedHere()
        {
            var anonymous = new SyncRestClient.SyncRestClient(ServerFixture.Url);

            var firmware = anonymous.GetFirmwareByIMEI(Se3a, 3, 0, 0, 0);
            byte[] image = new WebClient().DownloadData(firmware.URL);

            Assert.Equal("( 3.1.0 )", firmware.ToString());
            Assert.StartsWith(ServerFixture.Url + "/files/", firmware.URL);
            Assert.Equal(firmware.CheckSum, Md5(image));
            Assert.StartsWith("00010000 46 57 56 45 52 3D 33 2E 31 2E 30 00", Encoding.ASCII.GetString(image));
            Assert.Null(anonymous.GetFirmwareByIMEI(Explorer3a, 3, 0, 0, 0));
            Assert.Equal(310, anonymous.GetLatestNoDeviceInfo().FirmwareRevId);

            Client().MarkFirmwareUpdated(Se3a, 3, 1, 0);

            Assert.Equal("3.1.0", (string)_fixture.Device(Se3a)["Firmware"]);
            Assert.Equal(310, (int)_fixture.Device(Se3a)["FirmwareRevId"]);
        }

        [Fact]
        public void MapPackagesListFilesServedHere()
        {
            var client = Client();

            var file = client.GetMapUrls(Explorer3a).packages.Single().files.Single();
            byte[] bytes = new WebClient().DownloadData(file.url);

            Assert.Equal(file.size, bytes.Length);
            Assert.Equal(file.md5_hash, Md5(bytes));
            Assert.Equal("ir_basemap", client.GetPreloadMapUrls(Explorer3a).packages.Single().type);
            Assert.True(client.UserHasHunt(Explorer3a));
        }

        [Fact]
        public void ReportsAndEventLogsAreStored()
        {
            var client = Client();

            client.SubmitAppReport(new AppReportModel { ApplicationName = "SyncApp", IMEI = Se3a, IsErrorReport = true, ExceptionMessage = "boom" });
            client.PostEventLog("1,0,2026-11-21T07:00:00Z,\"Powered on\"", Se3a);

            var state = _fixture.State;
            Assert.Equal("boom", (string)state["Reports"].Single()["ExceptionMessage"]);
            Assert.Contains("Powered on", (string)state["EventLogs"].Single()["log"]);
        }

        [Fact]
        public void ErrorsAreTheOnesTheClientMaps()
        {
            var wrongPassword = Assert.Throws<ServerError>(() => Client("nope").GetContacts(Se3a));
            var unassigned = Assert.Throws<ServerError>(() => Client().GetContacts(Unassigned));
            var othersDevice = Assert.Throws<ServerError>(() => Client().CheckDeviceOwned(Others));

            Assert.Equal(AuthFailureModel.ReasonCodeEnum.IncorrectPassword, ((AuthFailureModel)wrongPassword.Error).ReasonCode);
            Assert.False(Client().GetDeviceSync(Unassigned).Synced);
            Assert.Equal(SyncErrorCode.UnassignedDeviceError, ((SyncErrorModel)unassigned.Error).Code);
            Assert.Equal(SyncErrorCode.UnOwnedDeviceError, ((SyncErrorModel)othersDevice.Error).Code);
            Assert.Throws<RestHttpClient.ResourceNotFoundException>(() => Client().GetRequest<object, SyncErrorModel>("/V1/Sync/Nothing?imei=" + Se3a));
        }
    }
}
