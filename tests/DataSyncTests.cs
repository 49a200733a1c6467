using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AldeFen.Common.Devices.Usb;
using AldeFen.Common.Devices.Usb.Factory;
using inReach.Sync;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyncDesk.Tests
{
    /// <summary>
    /// Two whole syncs of unit 300434030000090, whose waypoints and routes the account handed out
    /// before: the first brings the unit's changes and two pending commands (one refused), the
    /// second (the unit's high-detail track log cleared) finds nothing pending.
    /// </summary>
    public class DataSyncTests : IClassFixture<DataSyncTests.Runs>
    {
        /// <summary>
        /// xUnit builds one Runs for the whole class before its facts, so both syncs run once and
        /// every fact reads the same recorded results.
        /// </summary>
        public class Runs : SyncRun
        {
            /// <summary>
            /// Written as the unit's serial in both attaches; it also picks the device from the
            /// server's state and is looked for in the Plans query.
            /// </summary>
            public const long Unit = 300434030000090;
            /// <summary>
            /// Rows of Settings, Waypoints, TrackBlocks and Routes taken just after the first run,
            /// by table name.
            /// </summary>
            public readonly Dictionary<string, List<string>> First;
            /// <summary>
            /// The first account and the device with this IMEI, taken from the server's state after
            /// the first run.
            /// </summary>
            public readonly JToken Account;
            public readonly JToken Device;
            /// <summary>
            /// SecondRequests skips this many, which holds only while the server's request list
            /// keeps growing in order across runs.
            /// </summary>
            public readonly List<string> FirstRequests;
            public readonly List<string> SecondRequests;

            public Runs()
            {
                // Builds a track-block row from a three-field key and a time, all else fixed;
                // block("0,0,1", t) starts 0,0,1,45.5402,-122.6765.
                Func<string, string, string> block = (key, time) => key + ",45.5402,-122.6765,45.5231,-122.6519,45.5231,-122.6765," + time + ",512,0,4,4,100000,4,100000,2,1,1,10,0,0,AAECAwQFBgc=";
                Attach(d =>
                {
                    d["Serial"] = Unit.ToString();
                    // The unit moves rewritten settings to the end; 424, left alone, keeps the first
                    // row at three fields for the second run's reading.
                    Rows(d, "Settings").Replace(new JArray("424,\"\",\"\"", "16,1,1", "24,20,10", "35,\"0\",\"0\""));
                    // Ids 1, 2 and 40: the first fact expects all three on the account, 1 marked
                    // hidden there and left out of the rows written back.
                    Rows(d, "Waypoints").Replace(new JArray(
                        "1,0,1,1,47.5,-121.8,2026-10-01T08:00:00Z,2026-10-01T08:00:00Z,\"Trailhead\"",
                        "2,3,0,5,47.52,-121.75,2026-10-01T08:00:00Z,2026-12-01T09:00:00Z,\"Lake shore\"",
                        "40,7,0,12,45.5402,0,2026-11-30T09:10:00Z,2026-11-30T09:10:00Z,\"Spring\""));
                    // Two keys start 0,0, and 0,0,2 is the older; the third fact expects two
                    // stored blocks on the device, the second being 0,0,1.
                    Rows(d, "TrackBlocks").Replace(new JArray(block("0,0,1", "2026-11-30T08:00:00Z"), block("0,0,2", "2026-11-20T08:00:00Z"), block("0,1,1", "2026-11-30T08:00:00Z")));
                    // Route 1 refers to 101; the second fact expects a block keyed 101,0,0 among
                    // the unit's rows after the first run.
                    Rows(d, "Routes").Replace(new JArray("1,101,2026-10-03T12:00:00Z,2026-12-01T10:00:00Z,64520,0,0,1,\"Short loop\""));
                });
                // The refused command ends the wait; disposing waits for the run to end.
                Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.Complete && m == null);
                Manager.Dispose();
                First = new[] { "Settings", "Waypoints", "TrackBlocks", "Routes" }.ToDictionary(t => t, Rows);
                var state = Server.State;
                Account = state["Accounts"][0];
                Device = state["Devices"].Single(x => (long)x["Imei"] == Unit);
                FirstRequests = Server.Requests.ToList();

                // The tables as the first run left them in DeviceFile go into the second attach,
                // so the second sync starts from the merged rows.
                var tables = JObject.Parse(File.ReadAllText(DeviceFile))["Tables"];
                Attach(d =>
                {
                    d["Serial"] = Unit.ToString();
                    d["Tables"] = tables;
                    // Drops the 0,0, blocks; 0,1,1 and the 101 route blocks stay.
                    Rows(d, "TrackBlocks").Replace(new JArray(First["TrackBlocks"].Where(b => !b.StartsWith("0,0,"))));
                });
                var statuses = Statuses.Count;
                Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.Complete && m == null);
                Manager.Dispose();
                // A failure here throws from the fixture constructor, and xUnit then fails every
                // fact in the class.
                Assert.Contains("Complete", Statuses.Skip(statuses));
                SecondRequests = Server.Requests.Skip(FirstRequests.Count).ToList();
            }

            /// <summary>
            /// First throws if the unit has no table by that name; the Rows token returned lies
            /// inside the device JSON, so Replace on it edits the unit.
            /// </summary>
            private static JToken Rows(JObject device, string table)
            {
                return device["Tables"].First(t => (string)t["Name"] == table)["Rows"];
            }
        }

        private readonly Runs _runs;

        public DataSyncTests(Runs runs)
        {
            _runs = runs;
        }

        [Fact]
        public void WaypointsChangedAddedHiddenOrDeletedOnTheUnitReachTheAccountAndTheMergedListIsWrittenBack()
        {
            var account = _runs.Account["Waypoints"].ToDictionary(w => (int)w["SyncId"]);
            Assert.Equal(new[] { 1, 2, 40 }, account.Keys);
            Assert.True((bool)account[1]["HiddenOnDevice"]);
            Assert.Equal("Lake shore", (string)account[2]["Name"]);
            Assert.Equal(12, (int)account[40]["IconIndex"]);
            Assert.Equal(new[]
            {
                "2,0,0,5,47.52,-121.75,2026-10-01T08:00:00Z,2026-12-01T09:00:00Z,Lake shore",
                "40,0,0,12,45.5402,0,2026-11-30T09:10:00Z,2026-11-30T09:10:00Z,Spring"
            }, _runs.First["Waypoints"]);

            // Read now, after the second run: the unit's rows and the account's waypoints and
            // Modified time must equal what the first run left, so the second sync must change
            // neither side.
            var after = _runs.Server.State["Accounts"][0];
            Assert.Equal(_runs.First["Waypoints"], _runs.Rows("Waypoints"));
            Assert.True(JToken.DeepEquals(_runs.Account["Waypoints"], after["Waypoints"]));
            Assert.Equal((string)_runs.Account["Modified"]["Waypoints"], (string)after["Modified"]["Waypoints"]);
        }

        [Fact]
        public void RoutesGoUpWithTheTrackBlocksVersionAndComeBackWithTheirTracks()
        {
            Assert.Equal(5, (int)_runs.Device["TrackBlockVersion"]);
            // Route 2 was handed out before and is gone from the unit.
            var route = _runs.Account["Routes"].Single();
            Assert.Equal("Short loop", (string)route["Label"]);
            // 64520 in 5-6-5 is as near as the unit gets to the account's #FF8040.
            Assert.Equal("#FF8242", (string)route["ColorHex"]);
            Assert.Equal(new[] { "1,101,2026-10-03T12:00:00Z,2026-12-01T10:00:00Z,64520,0,0,1,Short loop" }, _runs.First["Routes"]);
            Assert.Contains(_runs.First["TrackBlocks"], b => b.StartsWith("101,0,0,47.54,-121.8,47.5,-121.7,"));
        }

        [Fact]
        public void OnlyHighDetailBlocksNewerThanTheServersNewestPointArePosted()
        {
            // Blocks stored on the server after both runs; the second run must post none.
            var blocks = _runs.Device["TrackBlocks"].Select(b => (string)b).ToList();
            Assert.Equal(2, blocks.Count);
            Assert.StartsWith("0,0,1,", blocks[1]);
            Assert.DoesNotContain(_runs.SecondRequests, r => r.StartsWith("POST /V1/Sync/Tracks"));
        }

        [Fact]
        public void CommandsAreWrittenAndTheirResultsAcknowledgedWithTheTrackingIntervalAsked()
        {
            // 20 comes from the attached row 24,20,10; once the commands run the unit holds 24,30
            // instead.
            Assert.Contains(_runs.FirstRequests, r => r.StartsWith("GET /V1/Sync/Plans?imei=" + Runs.Unit + "&trackingInterval=20&"));
            Assert.Contains("24,30", _runs.First["Settings"]);
            Assert.Contains("1100,\"Base camp\"", _runs.First["Settings"]);
            // Only the refused command stays on the device, Cancelled with its message; the second
            // run asks for plans but posts no results.
            var left = _runs.Device["Commands"].Single();
            Assert.Equal(6002, (int)left["TransactionId"]);
            Assert.Equal("Cancelled", (string)left["StatusCode"]);
            Assert.Equal("Wrong version 1", (string)left["ErrorMsg"]);
            Assert.Contains(_runs.SecondRequests, r => r.StartsWith("GET /V1/Sync/Plans"));
            Assert.DoesNotContain(_runs.SecondRequests, r => r.StartsWith("POST /V1/Sync/Plans"));
        }
    }

    public class DeviceConfigTests
    {
        [Fact]
        public void AConfigFileIsAppliedToTheUnitAndOneWithoutATableNameIsRefused()
        {
            using (var run = new SyncRun())
            {
                run.Attach(d =>
                {
                    d["Tables"].First(t => (string)t["Name"] == "Contacts")["Version"] = 3;
                    // Each pair splits into an id and a name, giving an empty table at version 1,
                    // such as 8 and Configuration.
                    foreach (var table in new[] { "8,Configuration", "12,Forms", "13,FormFields" }.Select(t => t.Split(',')))
                        ((JArray)d["Tables"]).Add(new JObject { ["Id"] = int.Parse(table[0]), ["Name"] = table[1], ["Version"] = 1, ["Rows"] = new JArray() });
                });
                var devices = DeviceManagerFactory.GetManager(Platform.WINDOWS);
                devices.DeviceConnected += device => { };
                devices.Connect();
                var unit = AldeFenBinaryInstance.Instance;
                unit.Device.Open();
                var config = new DeviceConfig();

                Assert.True(config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "device-config.xml")));
                Assert.True(config.ApplyUpdates(unit));
                devices.Disconnect();

                Assert.Contains("24,30", run.Rows("Settings"));
                Assert.Contains("1,\"1\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\"", run.Rows("Configuration"));
                Assert.Contains("3,0,\"Cara\",\"Diaz\",\"\",\"cara@example.com\",\"\",\"\",\"\"", run.Rows("Contacts"));
                Assert.Contains("2,2,3,\"Meet at the car\"", run.Rows("SyncData"));
                Assert.Equal(new[] { "2,\"Check in\",\"ops@example.com\",\"CI\",\"|\"" }, run.Rows("Forms"));
                Assert.Equal(new[] { "131073,2,2,1,0,0,\"Status\",\"\",\"OK- all well,Need help\"" }, run.Rows("FormFields"));

                var unnamed = Path.Combine(Path.GetDirectoryName(run.DeviceFile), "unnamed.xml");
                File.WriteAllText(unnamed, "<root><table><entry key=\"24\">30</entry></table></root>");
                // Assert.Throws matches the exact type, so a subclass of Exception would fail
                // this; the message must match word for word too.
                Assert.Equal("Missing Attribute tableName in Element table", Assert.Throws<Exception>(() => config.Load(unnamed)).Message);
            }
        }
    }
}
