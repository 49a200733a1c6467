/*
 * Declares what a device manager offers callers. It covers connecting and disconnecting with
 * matching events, reading version information, reading and writing tables, writing firmware with
 * progress callbacks, and switching the device between app and mass-storage modes.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;

namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public interface IDeviceManager
    {
        event DeviceConnectedHandler DeviceConnected;
        event DeviceDisconnectedHandler DeviceDisconnected;

        void Connect();
        void Disconnect();
        void Restart();

        IDevice[] ConnectedUsbDevices();

        IDeviceChangedEvent DeviceEventManager { get; }

        /// <summary>
        /// The version comes back as the return value, and the out flag is set alongside it.
        /// </summary>
        DeviceVersion GetDeviceVersionInfo(out bool possiblyCorruptFirmware);
        /// <summary>
        /// The versionInfo argument has the same DeviceVersion type that GetDeviceVersionInfo
        /// returns.
        /// </summary>
        void BatchWriteTable(global::Common.Devices.Sync.inReachSE.TableInfo table, Queue<string> individualCommands, DeviceVersion versionInfo);
        String WriteTable(global::Common.Devices.Sync.inReachSE.TableInfo table, string lines);
        String WriteTableBytes(byte[] bytesWithEncodedTable);

        String ReadTable(global::Common.Devices.Sync.inReachSE.TableInfo table);

        /// <summary>
        /// The step count is passed as an int, while the erase and write callbacks take no
        /// arguments.
        /// </summary>
        bool WriteFirmware(byte[] firmware, bool inBootLoader, int versionMajor, 
            Action<int> setUISteps, 
            Action eraseStepCallback, 
            Action writeStepCallback);

        bool RaiseEvents { get; set; }

        /// <summary>
        /// The nullable return leaves room for a table that has no version.
        /// </summary>
        Int32? GetTableVersion(global::Common.Devices.Sync.inReachSE.TableNames tableName);
        void DiscardReadData();
        void ApplyDefaultSettings();
        void EnableMassStorageMode();
        /// <summary>
        /// The IMassStorageManager passed in has its own Eject method, which takes the same
        /// DriveInfo type.
        /// </summary>
        void EjectDrive(System.IO.DriveInfo driveName, IMassStorageManager diskManager);
        Boolean MassStorageMode { get; set; }
        void ChangeToAppMode();
        bool IsConnected();
        AppMode GetAppMode();       
    }
}
