/*
 * Runs the sync engine end to end from xUnit tests. SyncRun copies a device description into a
 * temp folder of its own, points the INREACH_DEVICE environment variable at that copy, then builds
 * a SyncManager, records its status and error events, calls ConnectDevice and blocks until a
 * caller's predicate or any error fires. Tests then assert on the recorded lists, on the server
 * fixture and on the device file, which Rows reads back. SyncTests makes a fresh SyncRun for each
 * test and disposes it afterwards. WholeSyncTests shares one finished sync through a class
 * fixture, so its tests only read results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AldeFen.Common.Devices.Usb;
using inReach.Sync;
using Newtonsoft.Json.Linq;
using SyncRestClient;
using SyncRestClient.Models;
using Xunit;

namespace SyncDesk.Tests
{
    /// <summary>
    /// Runs SyncManager as the apps do, against both stand-ins: the web services on a copy of
    /// tests/data/server-state.json and a simulated device made from tests/data/device-sync.json.
    /// </summary>
    public class SyncRun : IDisposable
    {
        /// <summary>
        /// Key the whole-sync tests use to look up this device's record and reports on the server;
        /// tests that edit Serial use other numbers.
        /// </summary>
        public const long Imei = 300434030000010;
        /// <summary>
        /// A GUID in the name gives each instance its own folder, which Dispose deletes
        /// recursively.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sync-tests-" + Guid.NewGuid().ToString("N"));
        public readonly ServerFixture Server = new ServerFixture();
        /// <summary>
        /// Each entry is the status name, followed by a space and the message when there is one, as
        /// in "ProductChanged SE3".
        /// </summary>
        public readonly List<string> Statuses = new List<string>();
        public readonly List<Exception> Errors = new List<Exception>();
        /// <summary>
        /// Stays null unless Sync runs with gatherOnly and SyncNeeded, ReSync or UpdateAvailable is
        /// raised.
        /// </summary>
        public List<SyncStep> Steps;
        public SyncManager Manager;
        public string DeviceFile;

        /// <summary>
        /// Reads the template from the data folder beside the test binaries, lets the caller edit
        /// the JSON before it is written, and returns this so Sync can be chained.
        /// </summary>
        public SyncRun Attach(Action<JObject> edit = null)
        {
            Directory.CreateDirectory(_dir);
            var device = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "device-sync.json")));
            edit?.Invoke(device);
            // The stand-in keeps one simulated device per file, so each attach gets its own.
            DeviceFile = Path.Combine(_dir, "device" + Directory.GetFiles(_dir).Length + ".json");
            File.WriteAllText(DeviceFile, device.ToString());
            // The variable is process-wide and always names the most recent attach; Dispose clears
            // it.
            Environment.SetEnvironmentVariable("INREACH_DEVICE", DeviceFile);
            return this;
        }

        /// <summary>
        /// Connects and waits for the status (or any error); with gatherOnly the gathered steps are
        /// kept and not run, as when the apps hold the sync back.
        /// </summary>
        public SyncRun Sync(string username, string password, Func<SyncStatus, string, bool> until, bool gatherOnly = false)
        {
            // Set either by the first error or by the predicate, whichever comes first.
            var done = new ManualResetEvent(false);
            // Each call replaces Manager without disposing the old one, so a test that syncs twice
            // disposes it in between.
            Manager = new SyncManager(new SyncManager.Config { Platform = Platform.WINDOWS, Environment = "local", AppVersion = "3.2.0.0" });
            Manager.Username = username;
            Manager.Password = password;
            // Any error ends the wait, so a predicate that always returns false waits only for an
            // error.
            Manager.SyncError += ex =>
            {
                lock (Errors) Errors.Add(ex);
                done.Set();
            };
            Manager.SyncStatusChanged += (status, message, data) =>
            {
                lock (Statuses) Statuses.Add(status + (message == null ? "" : " " + message));
                // The snapshot is taken before the predicate runs, so a predicate ending the wait
                // on the same status already finds Steps filled.
                if (gatherOnly && (status == SyncStatus.SyncNeeded || status == SyncStatus.ReSync || status == SyncStatus.UpdateAvailable))
                {
                    Steps = Manager.SyncSteps.Select(s => s.Step).ToList();
                    Manager.AllowAutoContinue = false;
                }
                // Checked after the status is recorded, so it is in Statuses once the wait ends.
                if (until(status, message))
                    done.Set();
            };
            // Nulls are passed because the credentials were set on the properties above.
            Manager.ConnectDevice(null, null);
            // The failure message lists every status seen so far, to show where the run stalled.
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(120)), "timed out: " + string.Join(", ", Statuses));
            return this;
        }

        /// <summary>
        /// Parses the device file afresh on each call and returns each row as a string; First
        /// throws if no table has that name.
        /// </summary>
        public List<string> Rows(string table)
        {
            return JObject.Parse(File.ReadAllText(DeviceFile))["Tables"].First(t => (string)t["Name"] == table)["Rows"].Select(r => (string)r).ToList();
        }

        /// <summary>
        /// The manager is disposed first, before the environment variable, the server and the
        /// folder it may still be using are torn down.
        /// </summary>
        public void Dispose()
        {
            Manager?.Dispose();
            Environment.SetEnvironmentVariable("INREACH_DEVICE", null);
            Server.Dispose();
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }
    }

    public class SyncTests : IDisposable
    {
        private readonly SyncRun _run = new SyncRun();

        /// <summary>
        /// A Complete that carries a message does not count.
        /// </summary>
        private static bool Completed(SyncStatus status, string message)
        {
            return status == SyncStatus.Complete && message == null;
        }

        [Fact]
        public void AProvisionedDeviceWithoutCredentialsAsksForLogin()
        {
            // The predicate never fires, so only the expected login error ends the wait.
            _run.Attach().Sync(null, null, (s, m) => false);

            Assert.Contains("Connected", _run.Statuses);
            var error = Assert.IsType<ServerError>(_run.Errors.First());
            var auth = Assert.IsType<AuthFailureModel>(error.Error);
            Assert.Equal(AuthFailureModel.ReasonCodeEnum.ProvisionedUserNeedsCreds, auth.ReasonCode);
            Assert.Equal(AuthFailureModel.ActionCodeEnum.ShowLogin, auth.ActionCode);
        }

        [Fact]
        public void DeterminingUpdatesGathersTheAccountsSteps()
        {
            // Settings appears twice in the expected order; gatherOnly keeps the steps from
            // running.
            _run.Attach().Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.SyncNeeded || s == SyncStatus.ReSync, true);

            Assert.Contains("ProductChanged SE3", _run.Statuses);
            Assert.Contains("SyncNeeded", _run.Statuses);
            Assert.Equal(new[] { SyncStep.Settings, SyncStep.RemoveSyncData, SyncStep.FirmwareServerUpdate, SyncStep.Contacts, SyncStep.Presets, SyncStep.QuickTexts,
                SyncStep.Settings, SyncStep.Waypoints, SyncStep.Tracks, SyncStep.Routes, SyncStep.DeviceCommands, SyncStep.TimeStamp }, _run.Steps.ToArray());
        }

        [Fact]
        public void NewerFirmwareIsTheOnlyStepAndMapsAreForTheExplorer3A()
        {
            // Only the Firmware field is edited before this first sync.
            _run.Attach(d => d["Firmware"] = "3.0.0").Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.UpdateAvailable, true);
            Assert.Equal(new[] { SyncStep.Firmware }, _run.Steps.ToArray());
            // Disposed before the second attach, because Sync does not dispose the manager it
            // replaces.
            _run.Manager.Dispose();

            // This second attach writes device1.json beside the first, with a different serial and
            // product name.
            _run.Attach(d => { d["Serial"] = "300434030000020"; d["ProductName"] = "inReach 3A EX Rev 3"; })
                .Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.SyncNeeded || s == SyncStatus.ReSync, true);
            Assert.Contains("ProductChanged Explorer3", _run.Statuses);
            Assert.Equal(SyncStep.Maps, _run.Steps.Last());
        }

        [Fact]
        public void AnAppUpdateOnTheServerIsReported()
        {
            var reported = new ManualResetEvent(false);
            ApplicationInfo info = null;
            // Assigned to the run so its Dispose disposes it; no device is attached here.
            _run.Manager = new SyncManager(new SyncManager.Config { Platform = Platform.WINDOWS, Environment = "local" });
            _run.Manager.SyncStatusChanged += (status, message, data) =>
            {
                info = data as ApplicationInfo;
                reported.Set();
            };

            _run.Manager.CheckForAppUpdate();

            Assert.True(reported.WaitOne(TimeSpan.FromSeconds(30)));
            // If the event data is not an ApplicationInfo, info stays null and this line throws.
            Assert.Equal(new Version(3, 3, 0, 0), info.Version);
        }

        [Fact]
        public void AWrongPasswordEndsInTheLoginError()
        {
            _run.Attach().Sync("walker@example.com", "wrong", (s, m) => false);

            var auth = Assert.IsType<AuthFailureModel>(Assert.IsType<ServerError>(_run.Errors.Single()).Error);
            Assert.Equal(AuthFailureModel.ReasonCodeEnum.IncorrectPassword, auth.ReasonCode);
        }

        [Fact]
        public void AnUnassignedDeviceSkipsTheAccountsSteps()
        {
            // The wait ends only on a Complete without a message.
            _run.Attach(d => d["Serial"] = "300434030000030").Sync("walker@example.com", "pw1", Completed);

            Assert.True(_run.Manager.UnassignedDevice);
            Assert.Empty(_run.Errors);
            Assert.Contains(_run.Rows("Contacts"), r => r.Contains("Bob"));
        }

        [Fact]
        public void AQuickTextTheUnitCannotTakeIsNotMarkedSynced()
        {
            _run.Attach(d => d["Serial"] = "300434030000080").Sync("writer@example.com", "pw3", (s, m) => false);
            // Disposed before the asserts so that the run has stopped before errors and server
            // state are read.
            _run.Manager.Dispose();

            Assert.StartsWith("Error writing to 'SyncData' table", _run.Errors.First().Message);
            // The device's QuickTexts sync mark on the server must still be null after the failed
            // write.
            Assert.Null(_run.Server.Device(300434030000080)["Synced"]["QuickTexts"]);
        }

        [Fact]
        public void WithNoDeviceNothingConnects()
        {
            // Without Attach, this instance sets no device file.
            _run.Manager = new SyncManager(new SyncManager.Config { Platform = Platform.WINDOWS, Environment = "local" });
            _run.Manager.SyncStatusChanged += (status, message, data) => _run.Statuses.Add(status.ToString());

            _run.Manager.ConnectDevice("walker@example.com", "pw1");
            // A fixed two seconds is allowed for any status to arrive; none is expected.
            Thread.Sleep(2000);

            Assert.False(_run.Manager.Connected);
            Assert.Empty(_run.Statuses);
        }

        public void Dispose()
        {
            _run.Dispose();
        }
    }

    /// <summary>
    /// One whole sync of the test account onto the device; each test reads one job's outcome.
    /// </summary>
    public class WholeSyncTests : IClassFixture<WholeSyncTests.Run>
    {
        /// <summary>
        /// xUnit builds this once for the class, so the sync in its constructor runs once for every
        /// test below.
        /// </summary>
        public class Run : SyncRun
        {
            public Run()
            {
                // Appends one extra row after the last row of the Settings table before the file
                // is written.
                Attach(d => d["Tables"].First(t => (string)t["Name"] == "Settings")["Rows"].Last.AddAfterSelf("50,5,1"));
                Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.Complete && m == null);
                // The event log is posted after Complete; disposing waits for the run to end.
                Manager.Dispose();
            }
        }

        /// <summary>
        /// Shared by every test in the class, which only read from it.
        /// </summary>
        private readonly Run _run;

        public WholeSyncTests(Run run)
        {
            _run = run;
        }

        [Fact]
        public void ContactsAreReplacedByTheAccountsAndTheirAddressesWritten()
        {
            var contacts = _run.Rows("Contacts");
            Assert.Contains(contacts, r => r.StartsWith("1,0,\"Ann\""));
            Assert.DoesNotContain(contacts, r => r.Contains("Bob"));
            Assert.Contains(contacts, r => r.Contains(",1,Maria,Alvarez,Rescue,maria@example.com,+15555550101,maria@msg.example.com,"));
            Assert.Contains(_run.Rows("SyncData"), r => r.EndsWith(",1,103,\"maria@msg.example.com\""));
            // A non-null Contacts entry under Synced on the server shows the contacts step was
            // marked done.
            Assert.True(_run.Server.Device(SyncRun.Imei)["Synced"]["Contacts"] != null);
        }

        [Fact]
        public void PresetsAndQuickTextsAreWrittenWithTheirMarks()
        {
            var syncData = _run.Rows("SyncData");
            Assert.DoesNotContain(syncData, r => r.Contains("Old text"));
            Assert.Contains(syncData, r => r.EndsWith(",3,15,\"maria@example.com|At camp.\""));
            Assert.Contains(syncData, r => r.EndsWith(",2,2,\"All OK.\""));
            Assert.Contains(syncData, r => r.EndsWith(",4,0,\"sbc\""));
            // Seconds from the Unix epoch, computed by subtracting DateTimes, to match how the row
            // stores the presets' modification time.
            var presetsModified = (long)(new DateTime(2026, 10, 2, 18, 0, 0) - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.Contains("97," + presetsModified, _run.Rows("Settings"));
            Assert.True(_run.Server.Device(SyncRun.Imei)["Synced"]["QuickTexts"] != null);
        }

        [Fact]
        public void SettingsChangeTheDeviceTypeBeforeTheRestAndResetAPendingActivation()
        {
            var settings = _run.Rows("Settings");
            Assert.Contains("16,2", settings);
            Assert.Contains("50,1,1", settings);
            Assert.Contains("35,\"1\",\"0\"", settings);
            Assert.DoesNotContain(settings, r => r.StartsWith("1192,"));
            // Matched against the server's log of requests by method, path and IMEI prefix.
            Assert.Contains(_run.Server.Requests, r => r.StartsWith("POST /V1/Sync/Reset?imei=" + SyncRun.Imei));
        }

        [Fact]
        public void AfterTheStepsTheTimeIsStampedTheDeviceRestartedAndTheReportsSent()
        {
            // Only the key is checked, since the stamped value depends on when the run happened.
            Assert.Contains(_run.Rows("Settings"), r => r.StartsWith("73,"));
            Assert.Contains("Restarting Rebooting inReach", _run.Statuses);
            Assert.Empty(_run.Errors);
            var state = _run.Server.State;
            // Needs a report for this IMEI that is not flagged as an error report.
            Assert.Contains(state["Reports"], r => (long)r["IMEI"] == SyncRun.Imei && !(bool)r["IsErrorReport"]);
            Assert.Contains(state["EventLogs"], l => ((string)l["log"]).Contains("Power on"));
        }
    }
}
