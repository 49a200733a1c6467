/*
 * Drives a USB HID device over two framed protocols: an application-mode message protocol (header,
 * code, length, 16-bit checksums, trailer) and a bootloader protocol of XOR-checked command
 * frames. Every exchange runs inside ProcessInputReports, which turns input reports on for the
 * call and then restores the caller's setting. Outgoing bytes pass from Send or
 * SendBootLoaderCommand to Write, which splits them into output reports. Incoming bytes come from
 * Read and are decoded by Receive or ReadBootLoaderResponse. A firmware update runs in order:
 * enter the bootloader (reboot, then a platform-specific wait for reconnection), parse the hex
 * text into blocks, erase, write the blocks, send EOF, then restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using log4net;

namespace AldeFen.Common.Devices.Usb
{
    public class AldeFenBinary : IDisposable
    {
        /// <summary>
        /// Called by SendRequestReceiveResponse for each decoded message. Unmatched drops the
        /// message and leaves the timer running. Partial keeps waiting and restarts the timeout.
        /// Complete ends the exchange and returns that message.
        /// </summary>
        public delegate MatchResult ResponseMatch(Message msg);

        public enum MatchResult
        {
            Unmatched,
            Partial,
            Complete
        }

        /// <summary>
        /// Work run by ProcessInputReports with input reports enabled; its result comes back as
        /// object, so callers cast it to the type they expect.
        /// </summary>
        public delegate object InputReportProcessor();

        /// <summary>
        /// First two bytes of every application-mode packet, written and checked little-endian;
        /// Receive skips any report whose first word differs.
        /// </summary>
        private static readonly ushort HeaderCode = 0xFEDB;
        /// <summary>
        /// Last two bytes of the payload section of a packet that carries data; packets with no
        /// data have no trailer.
        /// </summary>
        private static readonly ushort TrailingCode = 0xBCAD;
        /// <summary>
        /// Bytes 0 and 1 of every output report built by Write; byte 2 then holds the count of
        /// payload bytes that follow from byte 3.
        /// </summary>
        private static readonly byte reportID = 0x00;
        private static readonly byte leadingByte = 0x20;

        /// <summary>
        /// In milliseconds. Used for most single exchanges, and multiplied by 8 (14400 ms) for
        /// table writes.
        /// </summary>
        private static readonly int DefaultTimeout = 1800;

        private AldeFen.Common.Devices.Usb.Interfaces.IDeviceChangedEvent _deviceChangedEventClass;
        private AldeFen.Common.Devices.Usb.Interfaces.IConnectedDevices _connectedDevicesMgr;
        /// <summary>
        /// Set only by GetDeviceVersion on a full 180-byte reply; getWaitAfterRebootTime reads it
        /// to choose a longer post-reboot wait.
        /// </summary>
        private DeviceVersion _lastSeenDeviceVersion;

        /// <summary>
        /// Every member except the static helpers and the hex parser goes through this; after
        /// Dispose it is null, so calls that reach the device throw.
        /// </summary>
        public IDevice Device { get; set; }

        public ushort VendorID
        {
            get { return this.Device.VendorID; }
        }

        public ushort ProductID
        {
            get { return this.Device.ProductID; }
        }

        public ushort VersionNumber
        {
            get { return this.Device.VersionNumber; }
        }

        public string DevicePath
        {
            get { return this.Device.DevicePath; }
        }

        public bool IsOpen
        {
            get { return this.Device.IsOpen; }
        }

        public Platform Platform { get; private set; }

        ILog _log = LogManager.GetLogger(typeof(AldeFenBinary));

        /// <summary>
        /// Both constructors only store their arguments; nothing is opened or sent until a method
        /// runs.
        /// </summary>
        public AldeFenBinary(AldeFen.Common.Devices.Usb.Interfaces.IDevice device, AldeFen.Common.Devices.Usb.Interfaces.IDeviceChangedEvent eventMgr, AldeFen.Common.Devices.Usb.Interfaces.IConnectedDevices connectedDevices, Platform platform)
        {
            internalConstructor(device, eventMgr, connectedDevices, platform);
        }

        public AldeFenBinary(AldeFen.Common.Devices.Usb.Interfaces.IDevice device, AldeFen.Common.Devices.Usb.Interfaces.IDeviceChangedEvent eventMgr, AldeFen.Common.Devices.Usb.Interfaces.IConnectedDevices connectedDevices)
        {
            // Without a platform argument, EnterBootLoader uses the Windows wait path.
            internalConstructor(device, eventMgr, connectedDevices, Platform.WINDOWS);
        }

        private void internalConstructor(AldeFen.Common.Devices.Usb.Interfaces.IDevice device, AldeFen.Common.Devices.Usb.Interfaces.IDeviceChangedEvent eventMgr, AldeFen.Common.Devices.Usb.Interfaces.IConnectedDevices connectedDevices, Platform platform)
        {
            this.Device = device;
            _deviceChangedEventClass = eventMgr;
            _connectedDevicesMgr = connectedDevices;
            this.Platform = platform;
        }

        public void Dispose()
        {
            // Drops the reference only; the device is neither closed nor its USB layer released
            // here.
            this.Device = null;
        }

        public AppMode GetAppMode()
        {
            // Unlike the other application-mode reads, this one opens a closed device instead of
            // throwing.
            if (!IsOpen)
            {
                this.Device.Open();
            }

            var msg = new Message
            {
                MessageCode = DelBinMessages.DELBIN_READ_APP_MODE
            };
            var response = SendRequestReceiveResponse(msg, DefaultTimeout, null);
            // Anything but a single data byte, a timeout included, maps to Unknown. The byte is
            // cast to AppMode unchecked, so values outside the enum pass through.
            if (response == null || response.Data == null || response.Data.Length != 1)
            {
                return AppMode.Unknown;
            }
            return (AppMode)response.Data[0];
        }

        public DeviceVersion GetDeviceVersion()
        {
            if (!IsOpen)
                throw new IOException("The device has not been opened");
            var msg = new Message { MessageCode = DelBinMessages.DELBIN_VERSION };
            var response = SendRequestReceiveResponse(msg, DefaultTimeout, null);
            // Only an exact 180-byte payload is decoded: a 32-bit value at 0, then fixed-width
            // strings at 4 (32), 36 (32), 68 (32), 100 (48), 148 (16) and 164 (16), which end
            // exactly at 180. Any other size or a timeout yields null and leaves the cached
            // version unchanged.
            if (response != null && response.Data.Length == 180)
            {
                var version = new DeviceVersion
                {
                    gpsFwMemAddress = response.GetValue32(0),
                    companyName = response.GetString(4, 32),
                    productName = response.GetString(36, 32),
                    firmwareVer = response.GetString(68, 32),
                    gpsFirmware = response.GetString(100, 48),
                    serialNum = response.GetString(148, 16),
                    extraInfo = response.GetString(164, 16)
                };
                _lastSeenDeviceVersion = version;
                return version;
            }
            return null;
        }

        public byte? TableVersion(byte table)
        {
            if (!IsOpen)
                throw new IOException("The device has not been opened");
            var msg = new Message
            {
                MessageCode = DelBinMessages.DELBIN_TABLE_VERSION,
                Data = new[] { table }
            };
            var response = SendRequestReceiveResponse(msg, DefaultTimeout, null);
            // Three outcomes: null when no reply arrived, 0 when the reply carried no data,
            // otherwise the first returned byte.
            if (response == null)
                return null;
            return response.Data == null ? (byte)0 : response.Data[0];
        }

        public string ReadTable(byte table, byte version)
        {
            if (!IsOpen)
                throw new IOException("The device has not been opened");
            var request = new Message
            {
                MessageCode = DelBinMessages.DELBIN_READ_TABLE,
                Data = new[] { table, version }
            };
            var sb = new StringBuilder();
            // The match callback collects the reply in pieces. Each same-code message with data is
            // appended and keeps the wait open. A same-code message with no data ends it, and
            // messages with other codes are ignored.
            var response = SendRequestReceiveResponse(request, DefaultTimeout,
                m =>
                {
                    if (m.MessageCode != request.MessageCode)
                        return MatchResult.Unmatched;
                    if (m.Data == null)
                        return MatchResult.Complete;
                    // Each piece is decoded on its own and appended in the order the messages
                    // arrive.
                    sb.Append(Encoding.UTF8.GetString(m.Data));
                    return MatchResult.Partial;
                });
            // A timeout before the empty closing message discards what was collected and returns
            // null.
            if (response == null)
                return null;
            return sb.ToString();
        }

        public void DiscardReadData()
        {
            if (!IsOpen) return;
            // Reads input reports, each with a 2 s timeout, until one times out, then restores the
            // caller's input-report setting. A closed device makes this return at once.
            var currentInputReportsEnabled = Device.EnableInputReports;
            try
            {
                Device.EnableInputReports = true;
                while (Device.ReadInputReport(2000) != null)
                {
                    // drain any remaining input reports
                }
            }
            finally
            {
                Device.EnableInputReports = currentInputReportsEnabled;
            }
        }

        public string WriteTable(byte table, byte version, string script)
        {
            // Payload is table, version, then the UTF-8 bytes of the script, so a 2-character
            // ASCII script gives a 4-byte payload. No open check is made here.
            var msg = new Message
            {
                MessageCode = DelBinMessages.DELBIN_WRITE_TABLE,
                Data = new byte[Encoding.UTF8.GetByteCount(script) + 2]
            };
            msg.Data[0] = table;
            msg.Data[1] = version;
            Encoding.UTF8.GetBytes(script).CopyTo(msg.Data, 2);
            // Eight times the default, 14400 ms, which is the whole budget
            // SendRequestReceiveResponse has to get the reply.
            var timeout = DefaultTimeout * 8;
            var response = SendRequestReceiveResponse(msg, timeout, null);
            // A timeout returns a fixed message string rather than null. Null instead means the
            // device replied with no data; any other reply text is returned as is.
            if (response == null)
            {
                return "Response not received.";
            }
            return response.Data == null ? null : Encoding.UTF8.GetString(response.Data);
        }

        /// <summary>
        /// Skips conversion to the raw bytes to UTF-8 regardless of expected encoding checks.
        /// Supports versions that could be outside of a byte range of 255.
        /// </summary>
        /// <param name="bytesWithTableEncoded">Total bytes containing encoded Table Number and Table Version Number bytes.</param>
        /// <returns>Wrong version if one is returned.</returns>
        public string WriteTableBytes(byte[] bytesWithTableEncoded)
        {
            // The caller's array is sent unchanged as the payload, so it must already start with
            // the table and version bytes in the form the device expects.
            var msg = new Message
            {
                MessageCode = DelBinMessages.DELBIN_WRITE_TABLE,
                Data = bytesWithTableEncoded
            };
            var timeout = DefaultTimeout * 8;
            var response = SendRequestReceiveResponse(msg, timeout, null);
            if (response == null)
            {
                return "Response not received.";
            }
            return response.Data == null ? null : Encoding.UTF8.GetString(response.Data);
        }

        // Note: Requires the device to be open
        public byte[] ReadFlash(uint address, uint size)
        {
            if (!IsOpen)
                throw new IOException("The device has not been opened");
            var request = new Message { MessageCode = DelBinMessages.DELBIN_READ_FLASH };
            request.Data = new byte[8];
            // Payload is 8 bytes: address then size, each as a little-endian uint32. BitConverter
            // uses host byte order, so both halves are reversed on big-endian hosts; e.g. address
            // 0x100 goes out as 00 01 00 00.
            Array.Copy(BitConverter.GetBytes(address), 0, request.Data, 0, 4);
            Array.Copy(BitConverter.GetBytes(size), 0, request.Data, 4, 4);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(request.Data, 0, 4);
                Array.Reverse(request.Data, 4, 4);
            }
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // Same-code chunks are streamed into the memory stream until a same-code message with
            // no data closes the read. The size argument is only sent, never checked against the
            // bytes received.
            var response = SendRequestReceiveResponse(request, DefaultTimeout,
                m =>
                {
                    if (m.MessageCode != request.MessageCode)
                        return MatchResult.Unmatched;
                    if (m.Data == null)
                        return MatchResult.Complete;
                    bw.Write(m.Data);
                    return MatchResult.Partial;
                });
            // On a timeout the partial data is dropped and null returned.
            return response == null ? null : ms.ToArray();
        }

        public byte[] ReadFlashFromBootloader(uint address, uint size, uint key)
        {
            if (!IsOpen)
                throw new IOException("The device has not been opened");
            var data = new List<byte>();
            // Reads in blocks of at most 256 bytes, shrinking size and advancing address after
            // each. E.g. size 600 from 0x1000 reads 256 at 0x1000, 256 at 0x1100 and 88 at 0x1200.
            // A zero size returns an empty array without any exchange.
            while (size > 0)
            {
                var blockSize = (ushort)Math.Min(size, 256);

                // Request payload: key (4 bytes), address (4) and block size (2), all
                // little-endian; SendBootLoaderCommand appends the XOR checksum byte.
                var payload = new byte[10];
                SetValue(payload, 0, key);
                SetValue(payload, 4, address);
                SetValue(payload, 8, blockSize);

                var blockData = (byte[])ProcessInputReports(() =>
                {
                    SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_READFLASH, DefaultTimeout, payload);
                    // The device first echoes the read command. The block then follows as raw
                    // input reports, not as a bootloader frame.
                    var response = ReadBootLoaderResponse(BootLoaderMessageCode.BOOT_CMD_READFLASH, DefaultTimeout);
                    if (response == null)
                        return null;

                    // Reply layout is address (4), checksum (4), a full 256 data bytes even for a
                    // short block, then the block size (4): 268 bytes in all.
                    var result = new byte[4 + 4 + 256 + 4];
                    var received = 0;
                    while (received != result.Length)
                    {
                        var chunk = Read(DefaultTimeout);
                        if (chunk == null)
                            return null;
                        // Reports are only accepted if they fit the 268 bytes exactly. Overrunning
                        // fails the whole read.
                        if (received + chunk.Length > result.Length)
                            return null;
                        Array.Copy(chunk, 0, result, received, chunk.Length);
                        received += chunk.Length;
                    }
                    // The echoed address and size must match the request. The checksum word must
                    // equal the XOR of the 256 data bytes, XORed with the address. Any mismatch
                    // fails the whole read with null.
                    if (GetValue32(result, 0) != address)
                        return null;
                    if (GetValue32(result, 4 + 4 + 256) != blockSize)
                        return null;
                    if (GetValue32(result, 4) != (BootloaderCheckSum(result, 8, 256) ^ address))
                        return null;
                    // Moves the data down over the 8-byte prefix and trims it to the requested
                    // size, dropping the padding and the size field.
                    Array.Copy(result, 8, result, 0, blockSize);
                    Array.Resize(ref result, blockSize);

                    // A closing ACK frame is required before the block counts as read.
                    response = ReadBootLoaderResponse(BootLoaderMessageCode.ACK, DefaultTimeout);
                    if (response == null)
                        return null;
                    return result;
                });
                // One failed block aborts the read, and blocks already gathered are discarded.
                if (blockData == null)
                    return null;
                data.AddRange(blockData);

                size -= blockSize;
                address += blockSize;
            }

            return data.ToArray();
        }

        public void ApplyDefaultSettings()
        {
            var msg = new Message
            {
                MessageCode = DelBinMessages.DELBIN_APPLY_DEFAULT_SETTINGS
            };
            // Fire-and-forget: the message is written and no reply is read, so success is not
            // reported.
            Send(msg, DefaultTimeout);
        }

        public void RebootIntoBootLoader()
        {
            var msg = new Message
            {
                MessageCode = DelBinMessages.DELBIN_RESET_DEVICE_FOR_FLASH
            };
            // Same fire-and-forget send; EnterBootLoader does its own waiting for the resulting
            // reconnection.
            Send(msg, DefaultTimeout);
        }

        public void RestartAppMode()
        {
            var msg = new Message
            {
                MessageCode = DelBinMessages.DELBIN_RESET_DEVICE_REQ
            };
            Send(msg, DefaultTimeout);
        }

        public void EnableMassStorageMode()
        {
            var msg = new Message()
            {
                MessageCode = DelBinMessages.DELBIN_RESET_FOR_MASS_STORAGE
            };
            Send(msg, DefaultTimeout);
        }

        public bool EnterBootLoader()
        {
            // Two probes run first: a bootloader ping frame or a product-name reply means the
            // device already answers bootloader commands, and no reboot is requested. Each probe
            // can wait up to DefaultTimeout per read when the device is silent.
            _log.Debug("EnterBootLoader()");
            //--- If we're here, we're in APP Mode.

            // If already in bootloader?
            if (AckPing())
                return true;

            // If already in bootloader?
            if (GetDeviceProductName() != null)
            {
                return true;
            }

            // Not in bootloader; enter bootloader...
            var deviceReconnect = new AutoResetEvent(false);
            // Registered before the reboot request so that a DeviceAdded event raised during
            // re-enumeration is not missed; the AutoResetEvent holds the signal until
            // waitForBootloaderPC waits on it. Other change types are only logged.
            DeviceChangedHandler eventHandler = (p, t) =>
            {
                _log.Debug("AutoResetEvent device changed: " + t);
                if (t == DeviceChangeType.DeviceAdded)
                    deviceReconnect.Set();
            };
            try
            {
                _deviceChangedEventClass.DeviceChange += eventHandler;

                _log.Debug("Reboot into bootloader...");
                // Ask the device to reboot into the bootloader
                RebootIntoBootLoader();

                // Platforms other than the two listed skip the wait and go straight to the probes
                // below.
                switch (this.Platform)
                {
                    case Platform.WINDOWS:
                        waitForBootloaderPC(deviceReconnect);
                        break;
                    case Platform.OSX:
                        waitForBootloaderOSX();
                        break;
                }

                //--- Now... in bootloader...
                //--- Very first time we're in here, the CheckGenACK comes back negative.
                //    Subsequent calls to AckPing() succeed. But, empirically, that first call,
                //    even if failed, must be made. Odd. get_product_name below would fail, if that
                //    initial AckPing() weren't called.
                if (AckPing())
                    return true;

                // Verify we're in bootloader.
                _log.Debug("Verifying in bootloader by getting product name...");
                // True only if the product-name request gets its full 24-byte reply and the
                // closing ACK.
                return GetDeviceProductName() != null;
            }
            finally
            {
                // Unsubscribed on every exit path, exceptions included, so the handler does not
                // outlive this call.
                _deviceChangedEventClass.DeviceChange -= eventHandler;
            }
        }

        private void waitForBootloaderOSX()
        {
            // Reopens USB once, waits 3 s more and opens the device. The product-name probe is
            // then retried up to 10 more times, each after another USB reinit and a 4 s sleep. It
            // returns after success or the last try without saying which; EnterBootLoader probes
            // again afterwards.
            ReinitUsbAndWait();
            Thread.Sleep(3000);
            Device.Open();
            // Max 10 tries with 4 second wait until we give up.
            int max = 10;
            int i = 0;
            for (var response = GetDeviceProductName(); response == null && i < max; i++)
            {
                _log.Debug("Failed to respond to bootloader command. Closing USB and reiniting. Try count: " + i);
                ReinitUsbAndWait();
                Device.Open();
                _log.Debug("Opened; sleeping 4 sec...");
                Thread.Sleep(4000);
                // A ping probe precedes each product-name probe, the same order EnterBootLoader
                // uses after rebooting.
                AckPing();
                response = GetDeviceProductName();
                _log.Debug("Product name results: " + response);
            }
            _log.Debug("returning from waitForBootloaderOSX()");
        }

        public void ReinitUsbAndWait()
        {
            _log.Debug("Reinitializing USB");
            // Closes the device and the USB layer, pauses 1 s on Windows or 4 s elsewhere, then
            // reinitialises USB. The device itself is not reopened here, so callers must open it
            // afterwards.
            Device.Close();
            Device.CloseUsb();
            Thread.Sleep(Platform == Platform.WINDOWS ? 1000 : 4000);

            Device.InitUsb();
            // Not using a ConstructorMethod type service, so just wait until the device is reconnected,
            // up to 2 minutes;
            var TotalWaitMs = 2 * 60 * 1000;
            if (this.Platform == Platform.OSX)
            {
                // Seems to fail on OSX, so wait extra?
                Thread.Sleep(2000);
            }
            for (var elapsed = 0; elapsed < TotalWaitMs; elapsed += 1000)
            {
                var devices = _connectedDevicesMgr.GetConnectedDevices();
                _log.Debug(devices.Length + " connected devices");
                // Look for anyone; hope we don't have multiple inReach's plugged in.
                if (devices.Length > 0)
                {
                    _log.Debug("Connected again; re-initialization succeeded");
                    return;
                }
                Thread.Sleep(1000);
            }
        }

        private void waitForBootloaderPC(AutoResetEvent deviceReconnect)
        {
            // Wait for device change; max 15 seconds to try to get back to bootloader.
            var waitDeviceChangeMS = 15000;
            _log.Debug("Beginning wait for AutoResetEvent (" + waitDeviceChangeMS + " ms)");
            // The event set by EnterBootLoader's DeviceAdded handler ends this wait early. After
            // 15 s without it, the device is opened and probed, but the result is only logged and
            // the method carries on the same way.
            if (!deviceReconnect.WaitOne(waitDeviceChangeMS))
            {
                // Timed out... PC based approach isn't working, so wait, then try again...
                _log.Warn("AutoResetEvent timeout");
                if (!Device.IsOpen)
                {
                    Device.Open();
                }
                if (AckPing() || GetDeviceProductName() != null)
                {
                    _log.Debug("In bootloader after timeout");
                }
                else
                {
                    _log.Warn("Still not in bootloader");
                }
            }
            // Wait for device to be recognized and fire off arrival event.
            // Sometime it's a slow starter, so keep that in mind.
            var waitAfter = getWaitAfterRebootTime();
            _log.Info("Did not timeout from autoreset; going to sleep for another " + waitAfter + " ms");
            Thread.Sleep(waitAfter);
            if (!Device.IsOpen)
            {
                Device.Open();
            }
        }

        private int getWaitAfterRebootTime()
        {
            // This win7-specific code patches the issues 
            // of 1) long wait for enum. in device mgr, and 2) non-functional event receiver to know it's available again.
            var os = Environment.OSVersion;
            // Returns 15000 ms only on Windows with OS version 6.1 and a cached version whose
            // IsIR3() is true. Every other case, including no cached version yet, gets 3000 ms.
            if (this.Platform == Platform.WINDOWS && os.Version.Major == 6 && os.Version.Minor == 1
                && _lastSeenDeviceVersion != null && _lastSeenDeviceVersion.IsIR3())
            {
                return 15000;
            }
            return 3000;
        }

        public string GetSerialNumber()
        {
            // Bootloader-mode query: it needs the echoed reply and a closing ACK. Only a 16-byte
            // payload counts, read as ASCII with trailing zero bytes trimmed.
            var result = ProcessInputReports(() =>
                {
                    var response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_IMEI, true, DefaultTimeout);
                    if (response != null && response.Data != null && response.Data.Length == 16)
                    {
                        return Encoding.ASCII.GetString(response.Data).TrimEnd('\0');
                    }
                    return null;
                });
            return (string)result;
        }

        public string GetDeviceProductName()
        {
            // Same exchange as GetSerialNumber but requires a 24-byte payload. Its non-null result
            // is used as the test that the device answers bootloader commands.
            var result = ProcessInputReports(() =>
            {
                var response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_PRODUCT_NAME, true, DefaultTimeout);
                if (response != null && response.Data != null && response.Data.Length == 24)
                {
                    return Encoding.ASCII.GetString(response.Data).TrimEnd('\0');
                }
                return null;
            });
            return (string)result;
        }

        public string GetDeviceFirmwareVersion()
        {
            var result = ProcessInputReports(() =>
            {
                // Same 24-byte check and zero trimming as GetDeviceProductName.
                var response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_FIRMWARE_VERSION, true, DefaultTimeout);
                if (response != null && response.Data != null && response.Data.Length == 24)
                {
                    return Encoding.ASCII.GetString(response.Data).TrimEnd('\0');
                }
                return null;
            });
            return (string)result;
        }

        public string GetDeviceBootloaderVersion()
        {
            var result = ProcessInputReports(() =>
            {
                var response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_BOOTLOADER_VERSION, true, DefaultTimeout);
                // Accepts a payload of any length and keeps trailing zero bytes, unlike the other
                // string queries.
                if (response != null && response.Data != null)
                {
                    return Encoding.ASCII.GetString(response.Data);
                }
                return null;
            });
            return (string)result;
        }

        public void Restart()
        {
            // Sends the restart frame and reads one reply of the same code, but ignores the
            // outcome and waits for no ACK.
            SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_RESTART, false, DefaultTimeout);
        }

        public bool Shutdown()
        {
            // True when both the echoed reply and the closing ACK arrive.
            return SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_SHUTDOWN, true, DefaultTimeout) != null;
        }


        /// <summary>
        /// No ping of its own is sent here. It first waits up to DefaultTimeout for a ping frame
        /// already coming from the device; without one it returns false. With one it sends NAK_PING
        /// and drains further ping frames. It returns true once a read times out or yields another
        /// frame, and false if a seventh ping arrives after the NAK, because the counter check
        /// passes six times first.
        /// </summary>
        public bool AckPing()
        {
            //--- Specification 4.4.4 Ping Device
            //--- Repeatedly sends ACK_PING (0xCA) with a defined period until we get an ACK_PING (0xCA)response from
            //      the device.  At that point, we send a NAK_PING (0xAC) command to the device.  
            return (bool)ProcessInputReports(() =>
                {
                    // Ensure there's no pending pings... if so, we'll respond with an NAK_PING, just in case we got a response.
                    if (ReadBootLoaderResponse(BootLoaderMessageCode.BOOT_CMD_PING, DefaultTimeout) != null)
                    {
                        // If we're here, it's because our caller didn't check the previous result and performed the
                        // ping again. Wasn't sure before this, but at this point, we're pretty certain the device
                        // will have flushed the ACK/NAK response, and the repeated call to SendBootLoaderCommand
                        // will succeed. So... we add paranoid code to protect against
                        // infinite loop...
                        var i = 0;

                        // Send the NAK.
                        SendBootLoaderCommand(BootLoaderMessageCode.NAK_PING, DefaultTimeout);

                        // Input reports are switched off and straight back on between sending the
                        // NAK and draining; ProcessInputReports restores the caller's setting
                        // afterwards.
                        Device.EnableInputReports = false;
                        Device.EnableInputReports = true;
                        while (ReadBootLoaderResponse(BootLoaderMessageCode.BOOT_CMD_PING, DefaultTimeout) != null)
                        {
                            if (i++ > 5)
                            {
                                _log.Debug("Device failed to stop pinging when requested");
                                return false;
                            }
                        }
                        // If we're here, the NAK was received, and the device is quiet with pings.
                        return true;
                    }
                    _log.Debug("Failed to AckPing()");
                    return false;
                });
        }

        public BlockCount GetBlockCount()
        {
            return (BlockCount)ProcessInputReports(() =>
                {
                    var response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_BLOCK_COUNT, true, DefaultTimeout);
                    // An 8-byte payload holds the total and then the unprotected block count, as
                    // little-endian uint32s cast to int. Any other reply gives null, which
                    // WriteFirmware takes as the device lacking the 512-byte fast write.
                    if (response != null && response.Data != null && response.Data.Length == 8)
                    {
                        var totalBlocks = (int)GetValue32(response.Data, 0);
                        var unprotectedBlocks = (int)GetValue32(response.Data, 4);
                        return new BlockCount
                        {
                            totalBlocks = totalBlocks,
                            unprotectedBlocks = unprotectedBlocks
                        };
                    }
                    return null;
                });
        }

        public bool EraseFlash(bool eraseBootLoader, Action progress, int timeoutMS)
        {
            // Erases all flash, bootloader included, when asked; otherwise the default erase
            // command is used.
            var command = eraseBootLoader ? BootLoaderMessageCode.BOOT_CMD_EALLFLASH : BootLoaderMessageCode.BOOT_CMD_EDEFFLASH;
            return (bool)ProcessInputReports(() =>
                {
                    // progress runs once before the command and once per BLOCK_ERASED frame, so n
                    // erased-block frames fire it n + 1 times. Only TASK_COMPLETE succeeds; a
                    // timeout or any other frame fails the erase.
                    progress();
                    if (SendBootLoaderCommand(command, false, timeoutMS) == null)
                        return false;
                    while (true)
                    {
                        var response = ReadBootLoaderResponse(timeoutMS);
                        if (response == null)
                            return false;
                        if (response.Command == BootLoaderMessageCode.BOOT_CMD_TASK_COMPLETE)
                            return true;
                        if (response.Command != BootLoaderMessageCode.BOOT_CMD_BLOCK_ERASED)
                            return false;
                        progress();
                    }
                });
        }

        public bool WriteFirmware(bool writeBootLoader, List<DataBlock> blocks, Action progress, int timeoutMS)
        {
            var command = writeBootLoader ? BootLoaderMessageCode.BOOT_CMD_BFLASH : BootLoaderMessageCode.BOOT_CMD_PFLASH;
            // The block-count query doubles as a capability test. A valid reply selects 512-byte
            // fast frames; otherwise 256-byte frames are used, each preceded by BOOT_CMD_WRITE.
            var fastWrite = GetBlockCount() != null;
            _log.Debug("Fastwrite? " + fastWrite);
            return (bool)ProcessInputReports(() =>
                {
                    if (SendBootLoaderCommand(command, false, timeoutMS) == null)
                        return false;
                    // Block-erase notices may still arrive after the write command; they are
                    // skipped until the command's own echo shows the device is ready.
                    if (!ConsumeBlockEraseResponses(command, timeoutMS))
                        return false;
                    for (int n = 0; n < blocks.Count; n++)
                    {
                        var block = blocks[n];
                        int attempt = 0;
                        // low is the offset within the block. It advances by one chunk size after
                        // each write and is rewound by one chunk on a retry, so a failed chunk is
                        // sent again.
                        for (uint low = 0; low < block.Data.Length; )
                        {
                            uint blockSize = 0;
                            if (fastWrite)
                            {
                                blockSize = 512;
                                var copySize = Math.Min(blockSize, block.Data.Length - low);
                                // Fast frame: 4 fixed leading bytes, the target address (4), the
                                // chunk length (2), the data, and one XOR byte over bytes 4
                                // onward. E.g. a 1000-byte block goes as chunks of 512 and 488,
                                // and the second frame is 499 bytes.
                                var bytes = new byte[copySize + 11];
                                bytes[0] = 0x9C;
                                bytes[1] = 0x12;
                                bytes[2] = 0xFD;
                                bytes[3] = 0x73;
                                SetValue(bytes, 4, block.Address + low);
                                SetValue(bytes, 8, (ushort)copySize);
                                Array.Copy(block.Data, low, bytes, 10, copySize);
                                byte checkSum = 0; // don't use BootloaderCheckSum here
                                // The loop also covers the last byte, which is still zero here, so
                                // it leaves the XOR unchanged.
                                for (int i = 4; i < bytes.Length; i++)
                                {
                                    checkSum ^= bytes[i];
                                }
                                bytes[bytes.Length - 1] = checkSum;
                                Write(bytes, timeoutMS);
                                low += blockSize;
                            }
                            else
                            {
                                blockSize = 256;

                                // Send command to prepare bootloader to receive
                                var bytes = new byte[blockSize + 12];
                                SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_WRITE, timeoutMS);

                                // Get package that will be "written"...
                                var copySize = Math.Min(blockSize, block.Data.Length - low);
                                Array.Copy(block.Data, low, bytes, 8, copySize);

                                // Compute the ending checksum to trail the packet.
                                var sum = block.Address + low;
                                for (var i = 8; i < bytes.Length; i++)
                                {
                                    sum ^= bytes[i];
                                }
                                SetValue(bytes, 0, block.Address + low);
                                SetValue(bytes, 4, sum);
                                SetValue(bytes, 264, (uint)copySize);

                                // Get the bootloader's acknowledgment that it's ready for the next block.
                                if (ReadBootLoaderResponse(command, timeoutMS) == null)
                                {
                                    _log.Warn("NON fastWrite timeout; dumping out...");
                                    return false;
                                }
                                Write(bytes, timeoutMS);
                                low += blockSize;
                            }
                            // Every chunk, fast or slow, must be answered by a frame carrying the
                            // write command's code before the next one is sent.
                            var response = ReadBootLoaderResponse(command, timeoutMS);
                            if (response == null)
                            {
                                // One retry per chunk. A first missing reply pauses input reports
                                // for 2 s, re-sends the write command, waits for its echo and
                                // rewinds low. A second consecutive failure on the same chunk
                                // aborts the write.
                                if (attempt > 0)
                                {
                                    _log.Warn("Attempting to rewrite " + (low - blockSize) + "; exiting...");
                                    return false;
                                }
                                Device.EnableInputReports = false;
                                Thread.Sleep(2000);
                                Device.EnableInputReports = true;
                                if (SendBootLoaderCommand(command, false, timeoutMS) == null)
                                {
                                    _log.Warn("Failed to re-send flash command");
                                    return false;
                                }
                                if (!ConsumeBlockEraseResponses(command, timeoutMS))
                                {
                                    _log.Warn("Failed to get first ACK for " + command);
                                    return false;
                                }
                                low -= blockSize;
                                ++attempt;
                                _log.Debug("Retrying block offset " + low);
                                continue;
                            }
                            else if (attempt > 0)
                            {
                                _log.Debug("Succeeded on offset " + (low - blockSize));
                            }
                            // A successful reply clears the retry count and reports one unit of
                            // progress.
                            attempt = 0;
                            progress();
                        }
                    }
                    // EOF is written after the last block without reading a reply, and the write
                    // is reported as successful.
                    SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_EOF, timeoutMS);
                    return true;
                });
        }

        private bool ConsumeBlockEraseResponses(BootLoaderMessageCode command, int timeoutMS)
        {
            BootLoaderResponse response;
            do
            {
                // Returns true on the first frame that carries command and keeps reading while
                // frames are BLOCK_ERASED. A timeout or any other code gives false.
                response = ReadBootLoaderResponse(timeoutMS);
                if (response == null)
                    return false;
                if (response.Command == command)
                    return true;
            } while (response.Command == BootLoaderMessageCode.BOOT_CMD_BLOCK_ERASED);
            return false;
        }

        /// <summary>
        /// A decoded bootloader frame. It holds the command code and, when the frame was longer
        /// than 4 bytes, the bytes after the first three without the trailing checksum byte.
        /// </summary>
        private class BootLoaderResponse
        {
            public BootLoaderMessageCode Command;
            public byte[] Data;
        }

        private void SendBootLoaderCommand(BootLoaderMessageCode command, int millisecondsTimeout, byte[] payload = null)
        {
            // The four header bytes XOR to zero: 0x9C ^ 0xFD is 0x61, and the command byte appears
            // twice. The checksum appended after a payload therefore makes the XOR of the whole
            // frame zero too, the same rule VerifyBootLoaderChecksum applies to replies.
            var data = new byte[] { 0x9C, (byte)command, 0xFD, (byte)(0x61 ^ (byte)command) };
            if (payload != null)
            {
                // A payload frame grows by the payload length plus one checksum byte; e.g. the
                // 10-byte flash-read payload gives a 15-byte frame.
                Array.Resize(ref data, data.Length + payload.Length + 1);
                Array.Copy(payload, 0, data, 4, payload.Length);
                // When trailing, it's registered differently, likely bc response has bootloader data starting byte.
                data[data.Length - 1] = BootloaderCheckSum(payload, 0, payload.Length);
            }
            _log.Debug("SendBootLoaderCommand(): " + command);
            Write(data, millisecondsTimeout);
        }

        private BootLoaderResponse SendBootLoaderCommand(BootLoaderMessageCode command, bool waitForComplete, int millisecondsTimeout, byte[] payload = null)
        {
            SendBootLoaderCommand(command, millisecondsTimeout, payload);
            // Only a reply with the same command code counts. Any other frame is read and dropped,
            // and the call returns null.
            var response = ReadBootLoaderResponse(command, millisecondsTimeout);
            if (response != null && waitForComplete)
            {
                // Terminated responses end with an terminating ACK, otherwise, any data is part of terminator message.
                if (ReadBootLoaderResponse(BootLoaderMessageCode.ACK, millisecondsTimeout) == null)
                {
                    response = null;
                }
            }
            return response;
        }

        private BootLoaderResponse ReadBootLoaderResponse(int millisecondsTimeout)
        {
            var data = Read(millisecondsTimeout);
            // Each input report is taken as one frame. Frames shorter than 4 bytes, frames not
            // starting with 0x8C and frames whose bytes do not XOR to zero are rejected as null.
            if (data == null || data.Length < 4)
                return null;
            if (data[0] != 0x8C || !VerifyBootLoaderChecksum(data))
                return null;
            BootLoaderMessageCode cmd;
            // Two header forms are accepted. With 0xFD second, the code is the third byte; with
            // 0xAC third, the code is the second byte. Any other shape is rejected.
            if (data[1] == 0xFD)
            {
                cmd = (BootLoaderMessageCode)data[2];
            }
            else if (data[2] == 0xAC)
            {
                cmd = (BootLoaderMessageCode)data[1];
            }
            else
            {
                return null;
            }
            var result = new BootLoaderResponse();
            result.Command = cmd;
            // Data skips the first 3 bytes and omits the final checksum byte; e.g. a 28-byte frame
            // yields the 24 data bytes GetDeviceProductName expects. A 4-byte frame leaves Data
            // null.
            if (data.Length > 4)
            {
                result.Data = new byte[data.Length - 4];
                Array.Copy(data, 3, result.Data, 0, result.Data.Length);
            }
            return result;
        }

        private BootLoaderResponse ReadBootLoaderResponse(BootLoaderMessageCode cmd, int millisecondsTimeout)
        {
            // The frame is consumed even when its code differs, so a mismatch cannot be recovered
            // by reading again.
            var response = ReadBootLoaderResponse(millisecondsTimeout);
            if (response != null && response.Command == cmd)
                return response;
            return null;
        }

        private bool VerifyBootLoaderChecksum(byte[] data)
        {
            // Zero only when the last byte equals the XOR of all the others.
            return BootloaderCheckSum(data, 0, data.Length) == 0;
        }

        public Message SendRequestReceiveResponse(Message request, int timeoutMS, ResponseMatch match)
        {
            // The default matcher completes on the first message with the request's code and
            // ignores all others.
            if (match == null)
            {
                match = m => m.MessageCode == request.MessageCode ? MatchResult.Complete : MatchResult.Unmatched;
            }
            // The stopwatch starts before the request is sent, so sending time counts against the
            // timeout.
            var sw = new Stopwatch();
            sw.Start();
            return (Message)ProcessInputReports(() =>
            {
                Send(request, timeoutMS);
                long elapsed = 0;
                // Each Receive gets the time left; e.g. with 1800 ms, an unmatched message at 500
                // ms leaves 1300 ms for the next. A Partial result restarts the stopwatch, so a
                // multi-message reply can run far past timeoutMS as long as each piece arrives
                // within it.
                while (elapsed <= timeoutMS)
                {
                    var response = Receive((int)(timeoutMS - elapsed));
                    // A Receive timeout ends the whole exchange with null, even after Partial
                    // pieces.
                    if (response == null)
                        return null;
                    var result = match(response);
                    switch (result)
                    {
                        case MatchResult.Complete:
                            return response;
                        case MatchResult.Partial:
                            sw.Restart();
                            break;
                    }
                    elapsed = sw.ElapsedMilliseconds;
                }
                return null;
            });
        }

        public object ProcessInputReports(InputReportProcessor processor)
        {
            // Saves the caller's setting and restores it in finally, so nested calls leave the
            // device as they found it even when the processor throws.
            var currentInputReportsEnabled = Device.EnableInputReports;
            try
            {
                Device.EnableInputReports = true;
                return processor();
            }
            finally
            {
                Device.EnableInputReports = currentInputReportsEnabled;
            }
        }

        private void Send(Message msg, int millisecondsTimeout)
        {
            // The length field counts the data plus its 4-byte checksum and trailer, or is 0 with
            // no data. E.g. 2 data bytes give length 6 and a 14-byte packet: header, code, length,
            // header checksum, the 2 data bytes, data checksum, trailer.
            ushort length = (ushort)((msg.Data == null) ? 0 : msg.Data.Length);
            if (length > 0)
                length += 4;
            var packet = new byte[8 + length];
            SetValue(packet, 0, HeaderCode);
            SetValue(packet, 2, (ushort)msg.MessageCode);
            SetValue(packet, 4, length);
            // The header checksum covers only the first 6 bytes. The data checksum covers only the
            // data bytes, not the header.
            SetValue(packet, 6, CheckSum(packet, 6));
            if (length > 0)
            {
                Array.Copy(msg.Data, 0, packet, 8, msg.Data.Length);
                SetValue(packet, packet.Length - 4, CheckSum(msg.Data, msg.Data.Length));
                SetValue(packet, packet.Length - 2, TrailingCode);
            }
            Write(packet, millisecondsTimeout);
        }

        private Message Receive(int millisecondsTimeout)
        {
            Message msg;
            var sw = new Stopwatch();
            sw.Start();
            byte[] data;
            while (true)
            {
                // The remaining time never goes below zero; once it is spent, Read is called with
                // 0.
                var elapsed = sw.ElapsedMilliseconds;
                var timeout = 0;
                if (elapsed < millisecondsTimeout)
                {
                    timeout = (int)(millisecondsTimeout - elapsed);
                }
                data = Read(timeout);
                if (data == null)
                    return null;

                // Reports that are too short or fail the header or header-checksum test are
                // skipped, and the loop reads the next one within the same time budget.
                if (data.Length < 8) continue;
                if (GetValue16(data, 0) != HeaderCode) continue;
                if (GetValue16(data, 6) != CheckSum(data, 6)) continue;
                var length = GetValue16(data, 4);
                // Length fields above 4088 (4096 minus the 8-byte header) are treated as invalid
                // and skipped.
                if (length > 4096 - 8) continue;
                msg = new Message();
                msg.MessageCode = (DelBinMessages)GetValue16(data, 2);
                if (length > 0)
                {
                    // The first report's bytes after the header start the payload, and further
                    // reports are appended until length bytes are in. Each continuation read gets
                    // the full timeout again, not the time remaining.
                    var received = data.Length - 8;
                    msg.Data = new byte[length];
                    Array.Copy(data, 8, msg.Data, 0, received);
                    while (received < length)
                    {
                        data = Read(millisecondsTimeout);
                        if (data == null)
                            return null;
                        // A report that would overflow the buffer is not copied but is still
                        // counted, so the message is then discarded as too long.
                        if (received + data.Length <= length)
                        {
                            Array.Copy(data, 0, msg.Data, received, data.Length);
                        }
                        received += data.Length;
                    }

                    if (received > length) continue;
                    // The last 4 bytes must hold the data checksum and the trailer. A failed check
                    // discards the message and the search continues.
                    if (GetValue16(msg.Data, msg.Data.Length - 4) != CheckSum(msg.Data, msg.Data.Length - 4)) continue;
                    if (GetValue16(msg.Data, msg.Data.Length - 2) != TrailingCode) continue;
                }
                break;
            }
            // Strips the checksum and trailer so that callers see only the data; a message whose
            // length field was 0 keeps Data null.
            if (msg.Data != null)
            {
                var tmp = new byte[msg.Data.Length - 4];
                Array.Copy(msg.Data, tmp, tmp.Length);
                msg.Data = tmp;
            }
            return msg;
        }

        private byte[] Read(int millisecondsTimeout)
        {
            var packet = Device.ReadInputReport(millisecondsTimeout);
            if (packet == null)
                return null;
            // Input reports carry their payload length in byte 2 and the payload from byte 3.
            // Reports whose length byte exceeds the report size are rejected.
            var length = packet[2];
            if (length + 2 > packet.Length)
                return null;
            var data = new byte[length];
            Array.Copy(packet, 3, data, 0, length);
            return data;
        }

        private void Write(byte[] data, int millisecondsTimeout)
        {
            // Every output report is OutputReportLength bytes, and byte 2 holds how many data
            // bytes follow from byte 3. Each report carries at most OutputReportLength - 3, so
            // 64-byte reports send a 268-byte frame as four reports of 61 bytes and one of 24.
            var packet = new byte[Device.OutputReportLength];
            // A zero report length means nothing is sent at all.
            if (packet == null || packet.Length == 0)
                return;
            packet[0] = reportID;
            packet[1] = leadingByte;
            var packetSize = Device.OutputReportLength - 3;
            var size = (data == null) ? 0 : data.Length;
            var offset = 0;
            // Because of the do-while, even empty data sends one report whose count byte is 0.
            do
            {
                var copySize = Math.Min(packetSize, size - offset);
                packet[2] = (byte)copySize;
                if (copySize > 0)
                {
                    Array.Copy(data, offset, packet, 3, copySize);
                }
                Device.WriteOutputReport(packet, millisecondsTimeout);
                offset += (int)packetSize;
            } while (offset < size);
        }

        private static ushort CheckSum(byte[] data, int length)
        {
            uint sum = 0;
            // Sums the bytes as little-endian 16-bit words, with an odd final byte counting alone,
            // and returns the 16-bit two's complement, so sum plus checksum is 0 mod 65536. E.g.
            // bytes 01 02 03 give 0x0201 + 0x0003 = 0x0204 and a checksum of 0xFDFC.
            for (int i = 0; i < length; i += 2)
            {
                if (length - i > 1)
                {
                    sum += data[i + 1] * 256u;
                }
                sum += data[i];
            }
            // A sum that is a multiple of 65536 gives 0, since the cast drops the carry.
            return (ushort)(65536 - sum);
        }

        /// <summary>
        /// XOR of length bytes from start; an empty range gives 0.
        /// </summary>
        private static byte BootloaderCheckSum(byte[] data, int start, int length)
        {
            byte sum = 0;
            for (int i = 0; i < length; ++i)
            {
                sum ^= data[start + i];
            }
            return sum;
        }

        /// <summary>
        /// Little-endian: the low byte comes first. The 32-bit form writes the low word and then
        /// the high word.
        /// </summary>
        private static void SetValue(byte[] data, int offset, ushort val)
        {
            data[offset] = (byte)(val & 0xFF);
            data[offset + 1] = (byte)(val >> 8);
        }

        private static void SetValue(byte[] data, int offset, uint val)
        {
            SetValue(data, offset, (ushort)(val & 0xFFFF));
            SetValue(data, offset + 2, (ushort)(val >> 16));
        }

        /// <summary>
        /// Little-endian reads that match SetValue.
        /// </summary>
        private ushort GetValue16(byte[] data, int offset)
        {
            return (ushort)(data[offset] + data[offset + 1] * 256);
        }

        private uint GetValue32(byte[] data, int offset)
        {
            return GetValue16(data, offset) + GetValue16(data, offset + 2) * 65536u;
        }

        /// <summary>
        /// Decided from the first block's start address alone, against two fixed values; the list
        /// must not be empty.
        /// </summary>
        public static bool FirmwareContainsBootLoader(List<DataBlock> firmware)
        {
            return firmware[0].Address == 0x80000000
                || firmware[0].Address == 0x30000000;
        }

        public List<DataBlock> ReadBytesToDataBlocks(byte[] firmwareBytes)
        {
            // Parses text in which each line is a hex address followed by hex bytes, joining lines
            // into blocks of contiguous data. A line starting at most 7 bytes past the current end
            // has the gap filled with 0xFF and continues the block. A larger gap or a lower
            // address starts a new block.
            var blocks = new List<DataBlock>();

            var sr = new StreamReader(new MemoryStream(firmwareBytes));
            DataBlock block = null;
            int length = 0;
            int margin = 8;
            while (!sr.EndOfStream)
            {
                var tokens = sr.ReadLine().Split(' ').Where(x => x.Length > 0).ToArray();
                var address = uint.Parse(tokens[0], System.Globalization.NumberStyles.HexNumber);
                // The subtraction is unsigned, so an address before the current end wraps to a
                // huge value and fails the margin test. E.g. a block at 0x1000 holding 16 bytes
                // and a next line at 0x1014: the gap of 4 is below 8, so bytes 0x1010 to 0x1013
                // become 0xFF. A line at 0x1020 (gap 16) would start a new block.
                if (block != null && address - block.Address - length < margin)
                {
                    if (length + tokens.Length + margin > block.Data.Length)
                    {
                        Array.Resize(ref block.Data, block.Data.Length + tokens.Length + 1000);
                    }
                    while (block.Address + length < address)
                    {
                        block.Data[length++] = 0xFF;
                    }
                }
                // After padding, the address equals the block end, so only real gaps or the very
                // first line open a new block. The finished block is trimmed to its used length
                // before it is stored.
                if (block == null || address != block.Address + length)
                {
                    if (block != null)
                    {
                        Array.Resize(ref block.Data, length);
                        blocks.Add(block);
                    }
                    // Buffers start at 1000 bytes and grow by the line's token count plus 1000
                    // when needed.
                    block = new DataBlock
                    {
                        Address = address,
                        Data = new byte[1000]
                    };
                    length = 0;
                }
                if (length + tokens.Length > block.Data.Length)
                {
                    Array.Resize(ref block.Data, block.Data.Length + tokens.Length + 1000);
                }
                // Token 0 is the address and the rest are data bytes; the filter has already
                // removed the empty tokens that repeated spaces produce.
                for (int i = 1; i < tokens.Length; ++i)
                {
                    block.Data[length++] = byte.Parse(tokens[i], System.Globalization.NumberStyles.HexNumber);
                }
            }
            // The last open block is trimmed and added after the loop.
            Array.Resize(ref block.Data, length);
            blocks.Add(block);
            return blocks;
        }

        public bool WriteFirmware(byte[] firmwareBytes, bool inBootLoader, Action<int> setUISteps, Action eraseStepCallback, Action writeStepCallback)
        {
            // result stays false until the low-level write finishes, and the finally block uses it
            // so that the device restarts only after a successful write.
            bool result = false;
            try
            {
                _log.Debug("WriteFirmware() entered");
                if (!IsOpen)
                {
                    _log.Debug("Device not open, opening...");
                    Device.Open();
                }
                if (!inBootLoader)
                {
                    _log.Debug("Device not in bootloader, attempting to enter bootloader...");
                    // May reboot the device and wait many seconds for it to return.
                    inBootLoader = EnterBootLoader();
                    _log.Debug("After attempt, in bootloader: " + inBootLoader);
                }
                if (!inBootLoader)
                    throw new Exception("Device failed to enter in bootloader mode...");

                var blockCount = GetBlockCount();
                var blocks = ReadBytesToDataBlocks(firmwareBytes);
                var containsBootLoader = FirmwareContainsBootLoader(blocks);
                // Uses 70 erase steps when the block-count query fails. Otherwise it takes all
                // blocks when the image includes the bootloader, and only the unprotected ones
                // when it does not.
                var baseBlocks = 70;
                if (blockCount != null)
                {
                    baseBlocks = containsBootLoader
                        ? blockCount.totalBlocks
                        : blockCount.unprotectedBlocks;
                }
                setUISteps(baseBlocks);
                // Erase and write share the bootloader flag taken from the image's first address.
                if (!EraseFlash(containsBootLoader, () => eraseStepCallback(), DefaultTimeout))
                    throw new Exception("Error erasing memory from device");
                var scale = 10;
                var blockSize = blockCount != null ? 512 : 256;
                // Counts chunks per block, rounded up, then adds blockSize. E.g. with 512-byte
                // chunks and blocks of 1000 and 300 bytes: 2 + 1 + 512 = 515, so setUISteps gets
                // 51.
                var steps = blocks.Sum(x => (x.Data.Length + blockSize - 1) / blockSize) + blockSize;
                setUISteps(steps / scale);
                var step = 0;
                result = WriteFirmware(containsBootLoader, blocks, () =>
                {
                    // writeStepCallback fires on every 10th acknowledged chunk, matching the step
                    // count divided by scale.
                    if (++step % scale == 0)
                        writeStepCallback();
                }, DefaultTimeout);
                _log.Debug("Finished writing firmware. Result: " + result);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Reboot device into app mode.
                if (IsOpen && result)
                {
                    // Runs on every exit but restarts only after a successful write, so failures
                    // and exceptions leave the device in the bootloader.
                    _log.Debug("Restarting device...");
                    Restart();
                }
            }
        }
    }
}
