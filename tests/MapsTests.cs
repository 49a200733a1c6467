/*
 * MapsRun extends SyncRun for an Explorer 3A device whose storage folder sits beside the device
 * file. It adds helpers for paths under that folder's maps tree and for checking that the unit is
 * back in app mode with its drive unmounted. MapsTests shares one run whose drive starts with a
 * hunt package, an older topo version and a scan marker. MapsCutShortTests makes a fresh run per
 * test that skips maps, unplugs the unit during the copy, or loses a map file on the server. Mount
 * state comes from /proc/mounts, and Dispose unmounts a drive that a failed run left mounted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AldeFen.Common.Devices.Usb.Windows;
using inReach.Sync;
using inReach.Sync.Resources;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyncDesk.Tests
{
    /// <summary>
    /// Syncs the Explorer 3A of tests/data/device-explorer3a.json for an account without hunt; its
    /// drive is the folder beside the device file that the device stand-in mounts.
    /// </summary>
    public class MapsRun : SyncRun, IDisposable
    {
        /// <summary>
        /// Set by Attach3A and null before it; Path.Combine in Maps throws on a null part.
        /// </summary>
        public string Storage;

        public MapsRun Attach3A()
        {
            var explorer = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "device-explorer3a.json")));
            // Copies each top-level property of the explorer description onto the default device,
            // replacing any property of the same name.
            Attach(d => explorer.Properties().ToList().ForEach(p => d[p.Name] = p.Value));
            // The .storage folder holds the drive's files, and the .drive path beside it is what
            // Mounted looks for.
            Storage = Path.ChangeExtension(DeviceFile, ".storage");
            return this;
        }

        public string Maps(params string[] path)
        {
            // Every maps path lies under Dorleren/maps in the storage folder, with the given parts
            // joined in order.
            return Path.Combine(Storage, "Dorleren", "maps", Path.Combine(path));
        }

        /// <summary>
        /// Runs the sync to its end (Complete or an error), calling during with every status.
        /// </summary>
        public MapsRun Sync(Action<SyncStatus, string> during = null)
        {
            // The run counts as finished only at Complete with a null message. during sees each
            // status first, the final one included.
            Sync("other@example.com", "pw2", (s, m) =>
            {
                during?.Invoke(s, m);
                return s == SyncStatus.Complete && m == null;
            });
            return this;
        }

        private bool Mounted()
        {
            // A plain substring check over the whole mounts file, so any entry containing the
            // .drive path counts as mounted.
            return File.ReadAllText("/proc/mounts").Contains(Path.ChangeExtension(DeviceFile, ".drive"));
        }

        public bool BackInAppMode()
        {
            return (int)JObject.Parse(File.ReadAllText(DeviceFile))["AppMode"] == 0 && !Mounted();
        }

        /// <summary>
        /// A run that failed before the eject leaves the drive mounted.
        /// </summary>
        public new void Dispose()
        {
            // DeviceFile is null if Attach never ran. MapsRun lists IDisposable again, so calls
            // through that interface reach this method, while a call through a SyncRun reference
            // reaches only the base one.
            if (DeviceFile != null && Mounted())
                Process.Start("umount", Path.ChangeExtension(DeviceFile, ".drive")).WaitForExit();
            base.Dispose();
        }
    }

    /// <summary>
    /// One maps sync onto a drive that holds a hunt package, an older topo version and the scan marker.
    /// </summary>
    public class MapsTests : IClassFixture<MapsTests.Run>
    {
        public class Run : MapsRun
        {
            public Run()
            {
                Attach3A();
                // Hunt version 2 and topo version 11 are laid down before the sync. The tests
                // expect hunt to be gone and topo 11 replaced by 12.
                Directory.CreateDirectory(Maps("download", "ir_hunting_vectors", "hunt", "2"));
                Directory.CreateDirectory(Maps("download", "ir_topo_vectors", "topo", "11"));
                File.WriteAllText(Maps("scanMarker"), "");
                Sync();
                Manager.Dispose();
            }
        }

        private readonly Run _run;

        public MapsTests(Run run)
        {
            _run = run;
        }

        [Fact]
        public void PackagesAndBaseFilesGoOnTheDriveAndTheUnitComesBack()
        {
            Assert.Empty(_run.Errors);
            Assert.Contains("Complete", _run.Statuses);
            // Both copies of map-test-1.img, in the topo and world base map folders, must be 512
            // bytes long.
            Assert.Equal(512, new FileInfo(_run.Maps("download", "ir_topo_vectors", "topo", "12", "map-test-1.img")).Length);
            Assert.Equal(512, new FileInfo(_run.Maps("preload", "ir_basemap", "world", "7", "map-test-1.img")).Length);
            Assert.False(Directory.Exists(_run.Maps("download", "ir_topo_vectors", "topo", "11")));
            // FileInfo.Length throws if placeholder.txt is missing, so this also asserts that the
            // file exists and is empty.
            Assert.Equal(0, new FileInfo(Path.Combine(_run.Storage, "base", "placeholder.txt")).Length);
            Assert.True(_run.BackInAppMode());
        }

        [Fact]
        public void WithoutHuntTheHuntPackagesGoAndTheUnitIsTold()
        {
            Assert.False(Directory.Exists(_run.Maps("download", "ir_hunting_vectors", "hunt")));
            // The unit is told through a 1624,1 row in its Settings table.
            Assert.Contains("1624,1", _run.Rows("Settings"));
        }

        [Fact]
        public void ChangedMapsDropTheScanMarker()
        {
            Assert.False(File.Exists(_run.Maps("scanMarker")));
        }
    }

    public class MapsCutShortTests : IDisposable
    {
        private readonly MapsRun _run = new MapsRun();

        [Fact]
        public void SkippingMapsEndsTheSyncAsComplete()
        {
            _run.Attach3A().Sync((s, m) =>
            {
                // The step's own "Maps" comes before MapsStarted, its progress after.
                if (m == "Maps" && _run.Statuses.Contains("MapsStarted"))
                    _run.Manager.SkipMaps();
            });

            Assert.Empty(_run.Errors);
            Assert.Contains("Complete", _run.Statuses);
            // After the skip there is no topo 12 folder on the drive, yet the run completes with
            // no errors and the unit returns to app mode.
            Assert.False(Directory.Exists(_run.Maps("download", "ir_topo_vectors", "topo", "12")));
            Assert.True(_run.BackInAppMode());
        }

        [Fact]
        public void AUnitUnpluggedDuringTheCopyEndsInTheUnpluggedError()
        {
            bool unplugged = false;
            _run.Attach3A().Sync((s, m) =>
            {
                // The unit is unplugged at the first Maps message seen while the _12 folder
                // exists. The flag stops a second unplug on later messages.
                if (m == "Maps" && !unplugged && Directory.Exists(_run.Maps("download", "ir_topo_vectors", "topo", "_12")))
                {
                    unplugged = true;
                    SimulatedDevice.Unplug(_run.DeviceFile);
                }
            });

            Assert.True(unplugged);
            // Single requires the unplugged error to be the only error.
            Assert.Equal(RESOURCES_SYNCAPP.SYNCAPP_DEVICE_UNPLUGGED_IN_MAP_SYNC, Assert.Single(_run.Errors).Message);
            Assert.DoesNotContain("Complete", _run.Statuses);
            Assert.False(Directory.Exists(_run.Maps("download", "ir_topo_vectors", "topo", "12")));
        }

        [Fact]
        public void AMapFileWhoseDownloadFailsIsNotCopied()
        {
            // Clears the local topo download cache, so the map file has to be fetched from the
            // server instead of reused.
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyncDesk", "Dorleren", "maps", "download", "ir_topo_vectors", "topo");
            if (Directory.Exists(cache))
                Directory.Delete(cache, true);
            _run.Attach3A().Sync((s, m) =>
            {
                // Listed when the steps were gathered, gone from the server when it is fetched.
                if (s == SyncStatus.MapsStarted)
                    File.Delete(Path.Combine(Path.GetDirectoryName(_run.Server.StatePath), "files", "map-test-1.img"));
            });

            Assert.Empty(_run.Errors);
            Assert.Contains("Complete", _run.Statuses);
            // The missing file leaves the run Complete with no errors and without a topo 12 folder
            // on the drive.
            Assert.False(Directory.Exists(_run.Maps("download", "ir_topo_vectors", "topo", "12")));
        }

        public void Dispose()
        {
            _run.Dispose();
        }
    }
}
