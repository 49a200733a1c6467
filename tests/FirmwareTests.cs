/*
 * Drives whole sync runs through SyncRun, against a simulated device file and the local server,
 * around firmware installs. FirmwareUpdateTests shares one finished run, built in its fixture's
 * constructor, and its tests only read statuses, the device file and the server's request log. The
 * other classes create a SyncRun per test and dispose it. At300 is the device edit that sets
 * firmware 3.0.0 and adds setting 424 at "7", and both the shared run and the rule tests use it.
 * Each Sync call passes a callback that sees each status and message, may act on the manager, and
 * decides by its result when the run counts as finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using AldeFen.Common.Devices.Usb.Windows;
using inReach.Sync;
using inReach.Sync.Resources;
using Newtonsoft.Json.Linq;
using SyncRestClient;
using SyncRestClient.Models;
using Xunit;

namespace SyncDesk.Tests
{
    /// <summary>
    /// One SE 3A at firmware 3.0.0, setting 424 at "7", taking the server's 3.1.0 and then syncing
    /// on it; each test reads one part of the run.
    /// </summary>
    public class FirmwareUpdateTests : IClassFixture<FirmwareUpdateTests.Run>
    {
        /// <summary>
        /// xUnit builds this once for every test in FirmwareUpdateTests. The manager is disposed
        /// here, so the tests inspect only what the finished run left behind.
        /// </summary>
        public class Run : SyncRun
        {
            public Run()
            {
                Attach(FirmwareRuleTests.At300);
                // The run counts as finished only at Complete with a null message.
                Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.Complete && m == null);
                Manager.Dispose();
            }
        }

        private readonly Run _run;

        public FirmwareUpdateTests(Run run)
        {
            _run = run;
        }

        [Fact]
        public void TheNewerFirmwareIsWrittenThroughTheBootloaderAndRecorded()
        {
            var statuses = _run.Statuses;
            // IndexOf gives -1 for a missing status, and InRange from 0 up to -1 then fails. The
            // check therefore also asserts that both statuses occurred and that UpdateAvailable
            // came first.
            int installing = statuses.IndexOf("InstallingFirmware SE 3A 3.1.0");
            Assert.InRange(statuses.IndexOf("UpdateAvailable"), 0, installing);
            // A PreparingFirmware status ending in % after the install began shows that progress
            // was reported during the write.
            Assert.Contains(statuses.Skip(installing), s => s.StartsWith("PreparingFirmware ") && s.EndsWith("%"));
            Assert.Contains("InstallProgressUpdate SE 3A 3.1.0", statuses.Skip(installing));
            var device = JObject.Parse(File.ReadAllText(_run.DeviceFile));
            Assert.Equal("3.1.0", (string)device["Firmware"]);
            Assert.False((bool)device["Bootloader"]);
            // Setting 424 was "7" before the run (At300) and reads "0" after it.
            Assert.Contains("424,\"0\"", _run.Rows("Settings"));
            Assert.Equal("3.1.0", (string)_run.Server.Device(SyncRun.Imei)["Firmware"]);
            // The server stores both the version string and the 310 revision id reported with it.
            Assert.Equal(310, (int)_run.Server.Device(SyncRun.Imei)["FirmwareRevId"]);
        }

        [Fact]
        public void AfterTheInstallTheCheckRunsAgainAndTheDataStepsFollowOnTheNewVersion()
        {
            var requests = _run.Server.Requests;
            // recorded is the first report of 3.1.0 with revision id 310, and checkedAgain is the
            // first firmware check made at 3.1.0. InRange(recorded, 0, checkedAgain) fails if
            // either is missing or if the check came before the report.
            int recorded = requests.FindIndex(r => r.StartsWith("POST /V1/Sync/Firmware/Current?imei=" + SyncRun.Imei + "&major=3&minor=1&revision=0&firmwareRevId=310"));
            int checkedAgain = requests.FindIndex(r => r.StartsWith("GET /V1/Sync/Firmware/Get?imei=" + SyncRun.Imei + "&major=3&minor=1&revision=0&"));
            Assert.InRange(recorded, 0, checkedAgain);
            // Request lines read "METHOD path -> code", so a match ending in "revision=0 " is a
            // later report for 3.1.0 that carries no firmwareRevId parameter.
            Assert.Contains(requests.Skip(checkedAgain), r => r.StartsWith("POST /V1/Sync/Firmware/Current?imei=" + SyncRun.Imei + "&major=3&minor=1&revision=0 "));
            // A contact row on the device shows that the data steps ran after the install.
            Assert.Contains(_run.Rows("Contacts"), r => r.Contains(",Maria,Alvarez,"));
            Assert.Contains("Complete", _run.Statuses);
            Assert.Empty(_run.Errors);
        }
    }

    public class FirmwareRuleTests : IDisposable
    {
        private readonly SyncRun _run = new SyncRun();

        /// <summary>
        /// Internal so that FirmwareUpdateTests.Run can reuse it. First throws if the device JSON
        /// has no Settings table.
        /// </summary>
        internal static void At300(JObject device)
        {
            device["Firmware"] = "3.0.0";
            ((JArray)device["Tables"].First(t => (string)t["Name"] == "Settings")["Rows"]).Add("424,\"7\",\"\"");
        }

        [Fact]
        public void AnImageWhoseMd5DoesNotMatchIsNotWrittenAndSetting424IsPutBack()
        {
            // The run stops at UpdateAvailable, before any write, so the image on the server can
            // be altered before the steps run.
            _run.Attach(At300).Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.UpdateAvailable, true);
            // One extra line in the server's copy of the 3.1.0 image makes the downloaded file
            // fail the MD5 check asserted below.
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(_run.Server.StatePath), "files", "fw-3.1.0.bin"), "00020000 FF\n");

            _run.Manager.ExecuteAllSteps();

            Assert.Equal("Checksum for firmware does not match. Error downloading file?", _run.Errors.First().Message);
            var device = JObject.Parse(File.ReadAllText(_run.DeviceFile));
            Assert.Equal("3.0.0", (string)device["Firmware"]);
            Assert.False((bool)device["Bootloader"]);
            // Setting 424 keeps the "7" it had, and no current-firmware report reaches the server
            // because nothing was installed.
            Assert.Contains("424,\"7\"", _run.Rows("Settings"));
            Assert.DoesNotContain(_run.Server.Requests, r => r.StartsWith("POST /V1/Sync/Firmware/Current"));
        }

        [Fact]
        public void AWriteTheUnitRefusesEndsInTheErrorWithTheUnitLeftInItsBootloader()
        {
            // RefusesWrites makes the simulated device reject the firmware write. The callback
            // never returns true, so the run is ended by its own errors.
            _run.Attach(d => { At300(d); d["RefusesWrites"] = true; }).Sync("walker@example.com", "pw1", (s, m) => false);
            // Once the run has ended, pulling the unit out still reaches the manager.
            Assert.True(SpinWait.SpinUntil(() => { lock (_run.Errors) return _run.Errors.Any(e => e.Message == RESOURCES_SYNCAPP.SYNCAPP_FAILED_TO_READ_DEVICE); }, 60000));
            SimulatedDevice.Unplug(_run.DeviceFile);
            // NotConnected appears only if the unplug reached the manager after the run had ended.
            Assert.Contains("NotConnected", _run.Statuses);
            _run.Manager.Dispose();

            Assert.Equal("Writing new firmware failed.", _run.Errors.First().Message);
            var device = JObject.Parse(File.ReadAllText(_run.DeviceFile));
            // Empty firmware with Bootloader true is the same state that
            // FirmwareRecoveryTests.Stuck builds.
            Assert.Equal("", (string)device["Firmware"]);
            Assert.True((bool)device["Bootloader"]);
            // Put back after the failed write, but the unit then answers only in its bootloader.
            Assert.Contains(_run.Errors, e => e.Message.StartsWith("Error writing to 'Settings' table"));
            Assert.Contains("424,\"0\"", _run.Rows("Settings"));
            Assert.DoesNotContain(_run.Server.Requests, r => r.StartsWith("POST /V1/Sync/Firmware/Current"));
        }

        public void Dispose()
        {
            _run.Dispose();
        }
    }

    public class ForcedFirmwareTests
    {
        /// <summary>
        /// Gathers the steps in a domain whose configuration sets ForceFirmwareUpdate, as the app's
        /// configuration file would.
        /// </summary>
        public class ForcedGather : MarshalByRefObject
        {
            /// <summary>
            /// Executes inside the forced domain through a MarshalByRefObject proxy, so SyncRun and
            /// the sync code read the edited configuration file, not the test's own.
            /// </summary>
            public SyncStep[] Steps()
            {
                using (var run = new SyncRun())
                {
                    // The run stops at the first status that offers an update or asks for a sync,
                    // by which point the steps have been gathered.
                    run.Attach().Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.UpdateAvailable || s == SyncStatus.SyncNeeded || s == SyncStatus.ReSync, true);
                    return run.Steps.ToArray();
                }
            }
        }

        [Fact]
        public void TheSameVersionIsOfferedWhenForceFirmwareUpdateIsSet()
        {
            // Element returns null if the configuration has no appSettings element, and Add would
            // then throw. Only the saved copy is changed.
            var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", "ForceFirmwareUpdate"), new XAttribute("value", "true")));
            string file = Path.Combine(Path.GetTempPath(), "forced-" + Guid.NewGuid().ToString("N") + ".config");
            config.Save(file);
            // ApplicationBase stays the test output folder, so the domain loads the same
            // assemblies and data files, while ConfigurationFile points at the edited copy.
            var domain = AppDomain.CreateDomain("forced", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                var gather = (ForcedGather)domain.CreateInstanceAndUnwrap(typeof(ForcedGather).Assembly.FullName, typeof(ForcedGather).FullName);

                // Firmware is the only step gathered, with nothing else queued beside it.
                Assert.Equal(new[] { SyncStep.Firmware }, gather.Steps());
            }
            finally
            {
                // Done in finally, so a failed assertion doesn't leave the domain or the temporary
                // configuration behind.
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }
    }

    public class FirmwareRecoveryTests : IDisposable
    {
        /// <summary>
        /// Written into the device as its serial and used afterwards to look the unit up on the
        /// server.
        /// </summary>
        private const long StuckImei = 300434030000050;
        private readonly SyncRun _run = new SyncRun();

        /// <summary>
        /// Empty firmware with Bootloader true is the state that the sync reports as
        /// PossibleBrickedDevice.
        /// </summary>
        private static void Stuck(JObject device)
        {
            device["Serial"] = StuckImei.ToString();
            device["Firmware"] = "";
            device["Bootloader"] = true;
        }

        [Fact]
        public void AYesInstallsTheFirmwareAndTheUnitComesBackInAppModeAndSyncs()
        {
            _run.Attach(Stuck).Sync("walker@example.com", "pw1", (s, m) =>
            {
                if (s == SyncStatus.PossibleBrickedDevice)
                    ThreadPool.QueueUserWorkItem(x => _run.Manager.GetAndInstallFirmwareForBrickedDevice());
                return s == SyncStatus.Complete && m == null;
            });
            _run.Manager.Dispose();

            var device = JObject.Parse(File.ReadAllText(_run.DeviceFile));
            Assert.Equal("3.1.0", (string)device["Firmware"]);
            Assert.False((bool)device["Bootloader"]);
            // AppMode 0 is the same value that MapsRun.BackInAppMode checks.
            Assert.Equal(0, (int)device["AppMode"]);
            Assert.Contains(_run.Rows("Contacts"), r => r.Contains(",Maria,Alvarez,"));
            Assert.Equal("3.1.0", (string)_run.Server.Device(StuckImei)["Firmware"]);
            Assert.Empty(_run.Errors);
        }

        [Fact]
        public void ANoWritesNothing()
        {
            _run.Attach(Stuck);
            string before = File.ReadAllText(_run.DeviceFile);

            // Ending the run at PossibleBrickedDevice without calling the install is the no
            // answer.
            _run.Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.PossibleBrickedDevice);
            _run.Manager.Dispose();

            // The device file must be unchanged byte for byte, and no firmware or file request may
            // reach the server.
            Assert.Equal(before, File.ReadAllText(_run.DeviceFile));
            Assert.DoesNotContain(_run.Server.Requests, r => r.Contains("/Firmware/") || r.Contains("/files/"));
        }

        public void Dispose()
        {
            _run.Dispose();
        }
    }

    public class OneXFirmwareTests : IDisposable
    {
        private const long OneXImei = 300434030000060;
        private readonly SyncRun _run = new SyncRun();

        private static void OneX(JObject device)
        {
            // Every property of device-1x.json replaces the default device's property of the same
            // name. Properties found only in the default are kept.
            foreach (var property in JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "device-1x.json"))).Properties())
                device[property.Name] = property.Value;
        }

        [Fact]
        public void AfterItsImeiAndColourTheUnitTakesTheFirmwareAndNoDataSteps()
        {
            // Counts NeedIMEI statuses: the first is answered, and the second marks the restart
            // after the install, where the run ends.
            int asked = 0;
            _run.Attach(OneX).Sync("walker@example.com", "pw1", (s, m) =>
            {
                // Answered as the example answers them; the unit asks again once it restarts after
                // the install, and the run ends there.
                if (s == SyncStatus.NeedIMEI && ++asked == 1)
                    _run.Manager.IncomingIMEI = OneXImei.ToString();
                else if (s == SyncStatus.NeedColor)
                    _run.Manager.DeviceType = DeviceColor.Green;
                else
                    return asked == 2;
                // After each answer ConnectDevice is queued on the pool, so the manager picks the
                // run up again with the IMEI or colour just set.
                ThreadPool.QueueUserWorkItem(x => _run.Manager.ConnectDevice(null, null));
                return false;
            });

            var requests = _run.Server.Requests;
            int owned = requests.FindIndex(r => r.StartsWith("POST /V1/Sync/Device?imei=" + OneXImei));
            // hMinor=1 with version 0.0.0 is the first firmware check for this unit, and the
            // device POST must come before it.
            Assert.InRange(owned, 0, requests.FindIndex(r => r.StartsWith("GET /V1/Sync/Firmware/Get?imei=" + OneXImei + "&major=0&minor=0&revision=0&hMinor=1&")));
            // No GET under /V1/Sync/ other than firmware ones is allowed, so no data step ran.
            Assert.DoesNotContain(requests, r => r.StartsWith("GET /V1/Sync/") && !r.StartsWith("GET /V1/Sync/Firmware/"));
            Assert.Contains("Complete", _run.Statuses);
            Assert.Equal("1.7.0", (string)JObject.Parse(File.ReadAllText(_run.DeviceFile))["Firmware"]);
            Assert.Equal("1.7.0", (string)_run.Server.Device(OneXImei)["Firmware"]);
            Assert.Equal(170, (int)_run.Server.Device(OneXImei)["FirmwareRevId"]);
            Assert.Empty(_run.Errors);
        }

        [Fact]
        public void AUnitOwnedByAnotherAccountEndsInTheServersError()
        {
            _run.Attach(OneX).Sync("walker@example.com", "pw1", (s, m) =>
            {
                // Answered ahead, as an IMEI handed in by URL is; 300434030000040 is other@example.com's.
                if (s == SyncStatus.Connected)
                {
                    _run.Manager.IncomingIMEI = "300434030000040";
                    _run.Manager.DeviceType = DeviceColor.Blue;
                }
                return false;
            });

            // Single requires exactly one error: a ServerError whose SyncErrorModel has the
            // UnOwnedDeviceError code.
            var error = Assert.IsType<SyncErrorModel>(Assert.IsType<ServerError>(_run.Errors.Single()).Error);
            Assert.Equal(SyncErrorCode.UnOwnedDeviceError, error.Code);
            Assert.DoesNotContain(_run.Server.Requests, r => r.Contains("/Firmware/"));
        }

        [Fact]
        public void CancellingTheImeiQuestionEndsTheRunWithNothingWritten()
        {
            _run.Attach(OneX);
            string before = File.ReadAllText(_run.DeviceFile);

            // Ending the run at NeedIMEI without an answer leaves the device file untouched and
            // sends no /V1/ request.
            _run.Sync("walker@example.com", "pw1", (s, m) => s == SyncStatus.NeedIMEI);
            _run.Manager.Dispose();

            Assert.Equal(before, File.ReadAllText(_run.DeviceFile));
            Assert.DoesNotContain(_run.Server.Requests, r => r.Contains("/V1/"));
        }

        public void Dispose()
        {
            _run.Dispose();
        }
    }
}
