using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using AldeFen.Common.Devices.Usb;
using AldeFen.Common.Devices.Usb.Factory;
using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using Common.Devices.Sync;
using Xunit;

namespace SyncDesk.Tests
{
    public class DeviceTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "device-tests-" + Guid.NewGuid().ToString("N"));
        private string _file;
        private IDeviceManager _manager;
        private IDevice _connected;

        private IDeviceManager Attach(string description)
        {
            Directory.CreateDirectory(_dir);
            _file = Path.Combine(_dir, description);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", description), _file);
            Environment.SetEnvironmentVariable("INREACH_DEVICE", _file);
            _manager = DeviceManagerFactory.GetManager(Platform.WINDOWS);
            _manager.DeviceConnected += d => _connected = d;
            _manager.Connect();
            return _manager;
        }

        private static inReachSE.TableInfo Table(inReachSE.TableNames name, byte version)
        {
            return inReachSE.Tables.First(t => t.Name == name.ToString() && t.Version == version);
        }

        private static byte[] Image(string version)
        {
            var data = Enumerable.Range(0, 1500).Select(i => (byte)(i * 7)).ToArray();
            Encoding.ASCII.GetBytes("FWVER=" + version + "\0").CopyTo(data, 508);
            var text = new StringBuilder();
            for (int i = 0; i < data.Length; i += 16)
                text.AppendFormat("{0:X8} {1}\n", 0x10000 + i, string.Join(" ", data.Skip(i).Take(16).Select(b => b.ToString("X2"))));
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        public void Dispose()
        {
            _manager?.Disconnect();
            Environment.SetEnvironmentVariable("INREACH_DEVICE", null);
            var drive = Path.ChangeExtension(_file ?? "", ".drive");
            if (File.ReadAllText("/proc/mounts").Contains(" " + drive + " "))
                Process.Start("umount", drive).WaitForExit();
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        [Fact]
        public void ConnectingRaisesDeviceConnectedAndTheVersionInfoNamesTheUnit()
        {
            var manager = Attach("device-se3a.json");

            Assert.NotNull(_connected);
            Assert.Equal(DeviceInfoConstants.AldeFenVendorID, _connected.VendorID);
            var version = manager.GetDeviceVersionInfo(out bool possiblyCorrupt);
            Assert.False(possiblyCorrupt);
            Assert.Equal("300434063000010", version.serialNum);
            Assert.Equal("inReach 3A Rev 2", version.productName);
            Assert.Equal("3.1.2", version.firmwareVer);
            Assert.True(version.IsIR3());
        }

        [Fact]
        public void WriteTableChangesTheRowsTheDeviceReadsBackAndKeeps()
        {
            var manager = Attach("device-se3a.json");
            var waypoints = Table(inReachSE.TableNames.Waypoints, 3);

            Assert.Contains("\"Camp\"", manager.ReadTable(waypoints));
            Assert.Null(manager.WriteTable(waypoints, "i,9,0,0,3,45.1,-122.1,,,\"Lake, east\"\r\nd,1\r\n"));

            var rows = manager.ReadTable(waypoints);
            Assert.Equal("9,0,0,3,45.1,-122.1,,,\"Lake, east\"\r\n", rows);
            Assert.Contains("Lake, east", File.ReadAllText(_file));
        }

        [Fact]
        public void BatchWriteTableSpreadsAQueueOverSeveralWritesAndNumbersTheContacts()
        {
            var manager = Attach("device-se3a.json");
            var contacts = Table(inReachSE.TableNames.Contacts, 4);
            var version = manager.GetDeviceVersionInfo(out bool possiblyCorrupt);
            var queue = new Queue<string>(Enumerable.Range(0, 60).Select(i => "i,1,\"Name" + i + "\",\"Surname\",\"Club\",\"person" + i + "@example.com\",\"\",\"\",\"\",\"\",\"\""));

            manager.BatchWriteTable(contacts, queue, version);

            var rows = manager.ReadTable(contacts).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Empty(queue);
            Assert.Equal(61, rows.Length);
            Assert.StartsWith("61,1,\"Name59\"", rows[60]);
        }

        [Fact]
        public void AMissingTableHasNoVersion()
        {
            var manager = Attach("device-se3a.json");

            Assert.Null(manager.GetTableVersion(inReachSE.TableNames.Routes));
            Assert.Equal(3, manager.GetTableVersion(inReachSE.TableNames.Waypoints));
        }

        [Fact]
        public void ARejectedBatchWriteThrowsWithTheDevicesText()
        {
            var manager = Attach("device-se3a.json");
            var version = manager.GetDeviceVersionInfo(out bool possiblyCorrupt);
            var wrongVersion = new inReachSE.TableInfo { TableID = 7, Name = "Settings", Version = 2 };

            var error = Assert.Throws<Exception>(() => manager.BatchWriteTable(wrongVersion, new Queue<string>(new[] { "i,24,5" }), version));

            Assert.Equal("Error during batch write: Wrong version 1", error.Message);
        }

        [Fact]
        public void AReadWithNoReplyThrowsReadTableException()
        {
            var manager = Attach("device-se3a.json");

            var error = Assert.Throws<DeviceManager.ReadTableException>(() => manager.ReadTable(Table(inReachSE.TableNames.Contacts, 3)));

            Assert.Equal(3, error.TableVersion);
        }

        [Fact]
        public void WriteFirmwareTakesTheUnitThroughItsBootloaderToTheNewVersion()
        {
            var manager = Attach("device-se3a.json");
            manager.GetDeviceVersionInfo(out bool possiblyCorrupt);

            Assert.True(manager.WriteFirmware(Image("3.2.0"), false, 3, n => { }, () => { }, () => { }));

            Assert.Equal("3.2.0", manager.GetDeviceVersionInfo(out possiblyCorrupt).firmwareVer);
            Assert.Equal(AppMode.App, manager.GetAppMode());
        }

        [Fact]
        public void AUnitWithoutBlockCountTakesFirmwareInPages()
        {
            var manager = Attach("device-1x.json");
            var version = manager.GetDeviceVersionInfo(out bool possiblyCorrupt);
            Assert.Equal("D1", version.productName);
            Assert.True(version.NoImei());

            var back = new System.Threading.ManualResetEvent(false);
            manager.DeviceEventManager.DeviceChange += (p, t) => { if (t == DeviceChangeType.DeviceAdded) back.Set(); };

            Assert.True(manager.WriteFirmware(Image("1.7.0"), true, 1, n => { }, () => { }, () => { }));

            Assert.True(back.WaitOne(5000));
            Assert.Contains("\"Firmware\": \"1.7.0\"", File.ReadAllText(_file));
        }

        [Fact]
        public void MassStorageModeMakesADriveAppearAndEjectTakesItAway()
        {
            var manager = Attach("device-se3a.json");
            var before = DriveInfo.GetDrives().Select(d => d.Name).ToArray();

            manager.EnableMassStorageMode();

            var drive = DriveInfo.GetDrives().Single(d => !before.Contains(d.Name));
            File.WriteAllText(Path.Combine(drive.Name, "map.bin"), "tiles");
            Assert.Equal(AppMode.MassStorage, manager.GetAppMode());

            manager.EjectDrive(drive, MassStorageManagerFactory.GetManager(Platform.WINDOWS));

            Assert.DoesNotContain(DriveInfo.GetDrives(), d => d.Name == drive.Name);
            Assert.Equal("tiles", File.ReadAllText(Path.ChangeExtension(_file, ".storage") + "/map.bin"));
            Assert.Equal(AppMode.App, manager.GetAppMode());
        }
    }
}
