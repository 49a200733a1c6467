using static Common.Devices.Sync.inReachSE;
using AldeFen.Common.Devices.Usb.Interfaces;
using MsgCodes = AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace AldeFen.Common.Devices.Usb
{
    /// <summary>
    /// This DeviceManager is called by SyncApplication in order to locate Del_Bin devices.
    /// It then creates a DeviceWrapper or other class of that sort when it finds one.
    /// </summary>
    public class DeviceManager : IDeviceManager, IDisposable
    {
        /// <summary>
        /// Written by the device-change handler and read by the public calls, which is why it is
        /// volatile.
        /// </summary>
        private volatile IDevice _device = null;
        private IDeviceChangedEvent _deviceChangedEventClass;
        private IConnectedDevices _connectedDevicesMgr;
        private bool _connected = false;
        private BatchWriter _batchWriter = null;
        private Platform _platform;

        private bool _raiseEvents = true;
        public bool RaiseEvents
        {
            get { return _raiseEvents; }
            set { _raiseEvents = value; }
        }


        /// <summary>
        /// This is set when we switch to mass storage mode. It lets us know to ignore
        /// add and remove messages that are coming due to this change.
        /// </summary>
        public bool MassStorageMode { get; set; }


        public event DeviceConnectedHandler DeviceConnected;
        public event DeviceDisconnectedHandler DeviceDisconnected;



        private object _connectedLock = new object();

        ILog _log = LogManager.GetLogger(typeof(DeviceManager));

        public IDeviceChangedEvent DeviceEventManager
        {
            get { return _deviceChangedEventClass; }
        }







        /// <summary>
        /// Set on every DeviceAdded notice, even while RaiseEvents is false. waitForFinishReboot
        /// clears it first, so only an add arriving during the wait ends that wait early.
        /// </summary>
        private AutoResetEvent _deviceStateChangeResetEvent = new AutoResetEvent(false);


        public DeviceManager(Platform platform, IDeviceChangedEvent deviceChangedEventCls, IConnectedDevices connectedDevMgr)
        {
            _platform = platform;
            _deviceChangedEventClass = deviceChangedEventCls;
            _connectedDevicesMgr = connectedDevMgr;
        }

        ~DeviceManager()
        {
            // Dispose runs Disconnect, so a collected manager stops listening for device changes
            // and closes an open device.
            Dispose(); // Failsafe
        }


        private AldeFenBinary _aldefenUsb
        {
            get { return AldeFenBinaryInstance.Instance; }
        }

        // Search for Del_Bin devices & locate, then return the first one connected (if found).
        private BatchWriter GetBatchWriter(DeviceVersion deviceVersionInfo)
        {
            // The writer keeps the version info of the call that created it. Later arguments are
            // ignored until a forwarded removal clears it.
            if (_batchWriter == null)
            {
                _batchWriter = new BatchWriter(deviceVersionInfo);
            }
            return _batchWriter;
        }

        /*
         * Triggers the device events
         */
        public void Connect()
        {
            // Subscribing before the startup scan means a device plugged in during the scan still
            // arrives as a change event.
            _deviceChangedEventClass.DeviceChange += Device_DeviceChange;
            raiseConnectedDevice();
        }

        void Device_DeviceChange(String devicePath, DeviceChangeType type)
        {
            IDevice[] allDevices;
            // Exceptions from enumeration or from subscribers stop here and never reach the
            // notification source.
            try
            {
                _log.Debug(@"DeviceChangeEvent: " + devicePath + ", " + type + ", raiseEvents: " + _raiseEvents);

                switch (type)
                {
                    case DeviceChangeType.DeviceAdded:
                        // The flag and signal are set before enumeration, so a rebooting device
                        // wakes waitForFinishReboot even if no device is then listed or events are
                        // suppressed.
                        lock (_connectedLock)
                        {
                            _connected = true;
                            _deviceStateChangeResetEvent.Set();
                        }

                        allDevices = ConnectedUsbDevices();
                        if (allDevices.Length > 0)
                        {
                            // With several devices attached, the first one listed becomes current
                            // and the shared AldeFenBinary instance is rebuilt around it.
                            _device = allDevices[0]; // just pick the first one.
                            if (_raiseEvents)
                                if (DeviceConnected != null)
                                    DeviceConnected(allDevices[0]);

                            // Send a copy of our overall Device IF accessor to each object that needs it.
                            // Note: I could probably convert this also into an event, but this is a lot less work
                            AldeFenBinaryInstance.Instance = new AldeFenBinary(_device, _deviceChangedEventClass, _connectedDevicesMgr, _platform);
                        }
                        break;
                    case DeviceChangeType.DeviceRemoved:
                        // While events are suppressed the handler returns before clearing the
                        // batch writer, so the writer survives the reboots of a flash or a mode
                        // change.
                        lock (_connectedLock)
                        {
                            _connected = false;
                        }
                        if (!_raiseEvents) // we are not going to raise these events, so return
                            return;
                        if (DeviceDisconnected != null)
                            DeviceDisconnected(devicePath);

                        // Next line fixes: Bug: Disconnect device, connect devices, import data.
                        // It was identifying the existing devices, but not allowing IO to happen
                        _batchWriter = null;
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This is for devices already connected when program starts up, which will NOT trigger a Windows Device Change event
        /// </summary>
        /// <returns></returns>
        private bool raiseConnectedDevice()
        {
            // On OSX no startup scan is made, and the device is picked up only through change
            // events.
            if (_platform == Platform.OSX)
                return false;

            IDevice dev = ReinitializeDevice();
            if (dev != null)
            {
                // ReinitializeDevice returns a device only when DeviceConnected has a subscriber,
                // so this call has one.
                DeviceConnected(dev);
                return true;
            }
            return false;
        }

        private IDevice ReinitializeDevice()
        {
            // Unlike the DeviceAdded path, this neither signals the reset event nor raises
            // DeviceConnected. With no subscriber it leaves _device and the shared instance
            // untouched and returns null.
            IDevice[] allDevices = ConnectedUsbDevices();
            if (allDevices.Length > 0)
            {
                if (DeviceConnected != null)
                {
                    _device = allDevices.First(); // just pick the first one.  
                                                  //Since sync currently only supports 1 device at a time, this should be ok.

                    // Pass the data class a copy of our device interface
                    AldeFenBinaryInstance.Instance = new AldeFenBinary(_device, _deviceChangedEventClass, _connectedDevicesMgr, _platform);    // this also contains Platform object.. so thus has connection to the factory class
                    lock (_connectedLock)
                    {
                        _connected = true;
                    }
                    return _device;
                }
                return null;
            }
            return null;
        }

        public int? GetTableVersion(TableNames tableName)
        {
            // Requires a selected device. The table lookup throws if no entry in Tables has the
            // enum member's name.
            if (!_device.IsOpen)
            {
                _device.Open();
            }
            // First get a list of all tables and versions.
            // Tried to use the enum to save a bit of cpu, but the GetVersionlist may be too
            // dynamic to successfully hard code a version map.
            byte tableByte = Tables.First(t => t.Name == tableName.ToString()).TableID;                        

            byte? version = _aldefenUsb.TableVersion(tableByte);

            // A version of 255 is treated the same as no reply and reported as null.
            if (version != null &&  version != 255)
            {
                return version;
            }
            return null;
        }

        ///  Just go ahead and clean up everything here...if that is "ok" to do?
        private void disconnectAll()
        {
            try
            {
                // _device is cleared only when it was open, so a closed device stays referenced.
                // Errors from Close are ignored.
                if (_device != null && _device.IsOpen)
                {
                    _device.Close();
                    _device = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This is used by every DEL_BIN feature that touches a device.  
        /// </summary>
        /// <param name="possiblyCorruptFirmware">Returns if we suspect possibly corrupting firmware</param>
        /// <returns></returns>
        public DeviceVersion GetDeviceVersionInfo(out bool possiblyCorruptFirmware)
        {
            // Protocol versions 1 and 2 are answered before any app-mode query. The BlueLoader
            // check comes before ChangeToAppModeIf3Plus, which restarts the device unless it
            // reports IDLE or Unknown.
            possiblyCorruptFirmware = false;
            if (_device == null)
            {
                throw new Exception(inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_NO_DEVICE);
            }
            // A closed handle gets one 2 second pause and one Open attempt. If it is still closed,
            // the call throws.
            if (!_device.IsOpen)
            {
                Thread.Sleep(2000); // if USB enumeration just occurred then read could have failed.  BAD UX if we fail to connect
                if (!_device.IsOpen) // try again
                {
                    _device.Open();
                }
            }
            if (!_device.IsOpen)
                throw new Exception(inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_FAILED_TO_READ_DEVICE);

            if (_device.VersionNumber == 1)
            {
                return HandleVersion1();
            }
            if (_device.VersionNumber == 2)
            {
                return HandleVersion2();
            }
            if (_aldefenUsb.GetAppMode() == MsgCodes.AppMode.BlueLoader)
            {
                return HandleBlueLoader(out possiblyCorruptFirmware);
            }

            ChangeToAppModeIf3Plus();
            // A null version from app mode is taken as a sign of damaged firmware and answered
            // from the bootloader.
            DeviceVersion devInfo = _aldefenUsb.GetDeviceVersion();
            if (devInfo == null)
            {
                return HandleNullVersionInfo(out possiblyCorruptFirmware);
            }

            return devInfo;
        }

        public MsgCodes.AppMode GetAppMode()
        {
            return _aldefenUsb.GetAppMode();
        }

        private DeviceVersion HandleNullVersionInfo(out bool possiblyCorruptFirmware)
        {
            // If the bootloader cannot be entered the read fails outright. Otherwise the caller is
            // told the firmware may be corrupt.
            if (!_aldefenUsb.EnterBootLoader())
            {
                throw new Exception(inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_FAILED_TO_READ_DEVICE);
            }

            possiblyCorruptFirmware = true;
            return populateDevInfoFromBootloader();
        }

        private void ChangeToAppModeIf3Plus()
        {
            // Only major version 3 and up switch to app mode. The restart can leave the handle
            // closed, so it is reopened.
            if (_device.VersionMajor >= 3)
            {
                ChangeToAppMode();
                if (!_device.IsOpen)
                {
                    _device.Open();
                }
            }
        }

        private DeviceVersion HandleBlueLoader(out bool possiblyCorruptFirmware)
        {
            // Being in the BlueLoader always flags possible corruption. No version reply, or a
            // serial that does not parse as a long, such as null or empty, falls back to a
            // bootloader read.
            possiblyCorruptFirmware = true;
            DeviceVersion devInfo = _aldefenUsb.GetDeviceVersion();
            long imei;
            if (devInfo == null || !long.TryParse(devInfo.serialNum, out imei))
            {
                return HandleNullVersionInfo(out possiblyCorruptFirmware);
            }

            return devInfo;
        }

        private DeviceVersion HandleVersion2()
        {
            // The ping result is not checked: after four failed pings the bootloader is read
            // anyway.
            int pingTries = 0;
            while (!_aldefenUsb.AckPing())
            {
                if (++pingTries > 3)
                {
                    break;
                }
            }

            DeviceVersion info = populateDevInfoFromBootloader();
            _connected = true;
            return info;
        }

        private DeviceVersion HandleVersion1()
        {
            // Only productName is set, so serialNum stays null and NoImei reports true for these
            // devices.
            DeviceVersion info = new DeviceVersion();
            info.productName = "D1"; //don't think we use it. We should.

            int pingTries = 0;
            while (!_aldefenUsb.AckPing())
            {
                if (++pingTries > 3)
                {
                    break;
                }
            }

            _connected = true;
            return info;
        }

        private DeviceVersion populateDevInfoFromBootloader()
        {
            // This populates info from the bootloader. We may need to refactor this so that
            // no app codes need be called
            string serial = _aldefenUsb.GetSerialNumber();
            string version = _aldefenUsb.GetDeviceFirmwareVersion();
            string productName = _aldefenUsb.GetDeviceProductName();
            // companyName, gpsFirmware, extraInfo and gpsFwMemAddress keep their defaults here.
            return new DeviceVersion() { serialNum = serial, firmwareVer = version, productName = productName };
        }


        /// <summary>
        /// Returns a list of all devices connected and a unique identifier of each one.
        /// In our case, the identifier is something like this:
        /// \\?\usb#vid_1514&pid_2002#002f82f68422#{af608054-b854-47f9-9f22-f7f9322e8baf}
        /// From that, you can identify the Vendor ID, Product ID, USB Revision, & serial number.
        /// </summary>
        /// <returns>Collection of strings identifying device node path</returns>
        public IDevice[] ConnectedUsbDevices()
        {
            return _connectedDevicesMgr.GetConnectedDevices();
        }
        #region Read / Write Methods

        public void BatchWriteTable(TableInfo table, Queue<string> individualCommands, DeviceVersion versionInfo)
        {
            // Opens _device but writes through the shared writer. versionInfo matters only when no
            // writer exists yet.
            if (!_device.IsOpen)
            {
                _device.Open();
            }

            GetBatchWriter(versionInfo).BatchWriteTable(table, individualCommands);
        }
        /// <summary>
        /// Returns empty string on Success, otherwise the device message.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="lines"></param>
        /// <returns></returns>
        public String WriteTable(TableInfo table, String lines)
        {
            // Goes through the shared AldeFenBinary instance, which the change handler replaces
            // on each add.
            if (!_aldefenUsb.IsOpen)
                _aldefenUsb.Device.Open();

            return _aldefenUsb.WriteTable(table.TableID, table.Version, lines);
        }

        public String WriteTableBytes(byte[] bytesWithEncodedTable)
        {
            if (!_aldefenUsb.IsOpen)
                _aldefenUsb.Device.Open();

            return _aldefenUsb.WriteTableBytes(bytesWithEncodedTable);
        }

        public String ReadTable(TableInfo table)
        {
            if (!_aldefenUsb.IsOpen)
                _aldefenUsb.Device.Open();

            string rawReadData = _aldefenUsb.ReadTable(table.TableID, table.Version);

            // A null reply is logged and raised as ReadTableException carrying the table name and
            // version.
            if (rawReadData == null)
            {
                _log.Debug(@"Failed to read data from " + table.Name + " table version " + table.Version);

                throw new ReadTableException(table.Name, table.Version);
            }

            return rawReadData;
        }

        public class ReadTableException : Exception
        {
            public String TableName { get; set; }
            public int TableVersion { get; set; }

            public ReadTableException(String name, int version)
            : base(inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_FAILED_TO_READ_DEVICE)
            {
                TableName = name;
                TableVersion = version;
            }
        }
        #endregion
        public bool IsConnected()
        {
            lock (_connectedLock)
            {
                return _connected;
            }
        }

        public bool WriteFirmware(byte[] firmware, bool inBootLoader, int versionMajor, Action<int> setUISteps, Action eraseStepCallback, Action writeStepCallback)
        {
            // Suppressing events keeps the reboots of a flash from reaching subscribers and from
            // clearing the batch writer. The flag is set back on exception, failure and success.
            RaiseEvents = false;
            bool status = false;
            try
            {
                status = _aldefenUsb.WriteFirmware(firmware, inBootLoader, setUISteps, eraseStepCallback, writeStepCallback);
            }
            catch (Exception ex)
            {
                RaiseEvents = true;
                throw ex;
            }
            if (!status)
            {
                RaiseEvents = true;
                return false;
            }
            // Major version 1 devices are not waited on after flashing.
            if (versionMajor == 1) {
                RaiseEvents = true;

                return true;
            }
            waitForFinishReboot();

            _log.Debug(@"waitForFinishReboot done, open: " + _aldefenUsb.IsOpen);
            //update _device object to the just-rebooted one
            if (!_aldefenUsb.IsOpen)
            {
                _aldefenUsb.Device.Open();
            }

            RaiseEvents = true;
            return true;
        }

        private void waitForFinishReboot()
        {
            _log.Debug(@"waitForFinishReboot()");
            // Worst case is 7 s plus the fixed 5 s, so 12 s. On OSX it is 30 s plus 5 s, so 35 s,
            // plus ReinitUsbAndWait.
            int timeout = 7000;
            if (_platform == Platform.OSX)
            {
                timeout = 30000;
            }
            _log.Debug(@"Resetting ResetEvent...");
            // Clearing first discards an add signalled before the command, which would otherwise
            // end the wait at once.
            _deviceStateChangeResetEvent.Reset();

            _log.Debug(@"Device not connected, about to wait for Reset Event (" + timeout + @" ms)");

            // A timeout is not an error; the method carries on to the fixed pause.
            if (!_deviceStateChangeResetEvent.WaitOne(timeout))
            {
                _log.Debug(@"ResetEvent timed out. ");
            }

            _log.Debug(@"Done waiting for Reset Event");
            if (_platform == Platform.OSX)
            {
                _log.Debug(@"OSX: ReinitUsbAndWait()");

                // we apparently aren't receiving a device change event, but the usb handle needs updating
                _aldefenUsb.ReinitUsbAndWait();
            }

            _log.Debug(@"Waiting for 5 seconds"); // Everything I've seen is that the drivers definitely need more time to initiablize
            Thread.Sleep(5000);
        }

        /// <summary>
        /// Stop connection to device
        /// </summary>
        public void Disconnect()
        {
            if (_deviceChangedEventClass != null)
            {
                // Unsubscribing first stops an add notice from replacing _device while it is being
                // closed.
                _deviceChangedEventClass.DeviceChange -= Device_DeviceChange;
            }
            disconnectAll();
        }

        public void Dispose() { Disconnect(); }


        public void Restart()
        {
            // The device came back as a drive, so it is enumerated again before the restart
            // command is sent.
            if (MassStorageMode)
            {
                String storedPath = _aldefenUsb.Device.DevicePath;
                ReinitializeDevice();
                MassStorageMode = false;
            }
            if (!_aldefenUsb.IsOpen)
            {
                _aldefenUsb.Device.Open();
            }
            _aldefenUsb.RestartAppMode();
            waitForFinishReboot();
        }

        public void EnableMassStorageMode()
        {
            // IsConnected reports false from before the command until the device is added again,
            // which sets the flag back.
            RaiseEvents = false;

            MassStorageMode = true;
            if (!_aldefenUsb.IsOpen)
            {
                _aldefenUsb.Device.Open();
            }
            lock (_connectedLock)
            {
                _connected = false;
            }
            _aldefenUsb.EnableMassStorageMode();

            waitForFinishReboot();

            RaiseEvents = true;
        }

        public void EjectDrive(DriveInfo driveName, IMassStorageManager diskManager) 
        {
            // MassStorageMode is cleared before ejecting. The wait lasts until the device is added
            // again or the timeout passes.
            diskManager.Init();
            RaiseEvents = false;
            MassStorageMode = false;
            lock (_connectedLock)
            {
                _connected = false;
            }

            diskManager.Eject(driveName);

            waitForFinishReboot();

            RaiseEvents = true;
        }

        public void DiscardReadData()
        {
            if (_aldefenUsb != null)
            _aldefenUsb.DiscardReadData();
        }

        public void ApplyDefaultSettings()
        {
            _aldefenUsb.ApplyDefaultSettings();
        }

        public void ChangeToAppMode()
        {
            // IDLE and Unknown return without restarting; every other mode triggers Restart.
            MsgCodes.AppMode mode = _aldefenUsb.GetAppMode();
            if (mode == MsgCodes.AppMode.App || mode == MsgCodes.AppMode.Unknown)
            {
                return;
            }
           
            RaiseEvents = false;
            try
            {
                Restart();
            }
            finally
            {
                // RaiseEvents is set to true here whatever it was before the call.
                RaiseEvents = true;
            }
        }
    }
}
