/*
 * Exercises the device manager against a JSON device description that is copied from the test
 * output's data folder into a fresh temporary folder, with its path placed in the INREACH_DEVICE
 * environment variable. Each test calls Attach first, which creates a Windows manager, subscribes
 * to DeviceConnected and connects. Dispose disconnects the manager, clears the variable and
 * deletes the folder. Table picks a table descriptor by name and version for the calls under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own Guid-named folder,
        /// which Dispose can delete whole.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "device-tests-" + Guid.NewGuid().ToString("N"));
        private string _file;
        private IDeviceManager _manager;

        private IDeviceManager Attach(string description)
        {
            Directory.CreateDirectory(_dir);
            _file = Path.Combine(_dir, description);
            // File.Copy throws if the target already exists, so Attach can be called at most once
            // per test.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", description), _file);
            // Set before the manager is created and connected, and cleared in Dispose so later
            // tests in the process don't carry this test's path.
            Environment.SetEnvironmentVariable("INREACH_DEVICE", _file);
            _manager = DeviceManagerFactory.GetManager(Platform.WINDOWS);
            // The manager takes the unit only when DeviceConnected has a subscriber, as in the apps.
            _manager.DeviceConnected += device => { };
            _manager.Connect();
            return _manager;
        }

        private static inReachSE.TableInfo Table(inReachSE.TableNames name, byte version)
        {
            // First throws if inReachSE.Tables has no entry with this name and version, so a wrong
            // pair fails at setup rather than later on a null descriptor.
            return inReachSE.Tables.First(t => t.Name == name.ToString() && t.Version == version);
        }

        public void Dispose()
        {
            // Null-conditional because a test that failed before Attach leaves _manager null.
            _manager?.Disconnect();
            Environment.SetEnvironmentVariable("INREACH_DEVICE", null);
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        [Fact]
        public void BatchWriteTableSpreadsAQueueOverSeveralWritesAndNumbersTheContacts()
        {
            var manager = Attach("device-se3a.json");
            var contacts = Table(inReachSE.TableNames.Contacts, 4);
            var version = manager.GetDeviceVersionInfo(out bool possiblyCorrupt);
            // Sixty contact rows that differ only in the number in the name and email. The
            // assertions below expect the file's one existing row plus these sixty.
            var queue = new Queue<string>(Enumerable.Range(0, 60).Select(i => "i,1,\"Name" + i + "\",\"Surname\",\"Club\",\"person" + i + "@example.com\",\"\",\"\",\"\",\"\",\"\""));

            manager.BatchWriteTable(contacts, queue, version);

            // Rows are split on CRLF with empty entries removed, so the trailing line ending
            // doesn't count as a row.
            var rows = manager.ReadTable(contacts).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Empty(queue);
            Assert.Equal(61, rows.Length);
            // Index 60 is the last of 61 rows. Its leading 61 and Name59 show that the queue's
            // last entry was written last and numbered after the existing row.
            Assert.StartsWith("61,1,\"Name59\"", rows[60]);
        }

        [Fact]
        public void AMissingTableHasNoVersion()
        {
            var manager = Attach("device-se3a.json");

            // A table the device lacks gives null, not zero. Waypoints is present at version 3.
            Assert.Null(manager.GetTableVersion(inReachSE.TableNames.Routes));
            Assert.Equal(3, manager.GetTableVersion(inReachSE.TableNames.Waypoints));
        }

        [Fact]
        public void AReadWithNoReplyThrowsReadTableException()
        {
            var manager = Attach("device-se3a.json");

            // Contacts is used at version 4 above, so asking for version 3 goes unanswered, and
            // the exception keeps the version that was asked for.
            var error = Assert.Throws<DeviceManager.ReadTableException>(() => manager.ReadTable(Table(inReachSE.TableNames.Contacts, 3)));

            Assert.Equal(3, error.TableVersion);
        }
    }
}
