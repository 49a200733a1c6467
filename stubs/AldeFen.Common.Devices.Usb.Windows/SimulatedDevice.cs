// Stand-in for the device itself (not available here): a simulated messenger that answers HID reports in app mode and in its bootloader.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using Newtonsoft.Json;

namespace AldeFen.Common.Devices.Usb.Windows
{
    public class SimulatedDevice : IDevice
    {
        private const int ReportLength = 64;
        private const int PingPeriodMS = 250;
        private const int TableChunk = 1024;
        private const byte FastWrite = 0x12;
        private static readonly byte[] AutoIdTables = { 1, 3, 9, 10 };
        private const byte TrackBlocksTable = 15;

        private static readonly Dictionary<string, SimulatedDevice> _devices = new Dictionary<string, SimulatedDevice>();
        internal static event DeviceChangedHandler Changed;

        private readonly string _file;
        private readonly DeviceDescription _d;
        private readonly object _lock = new object();
        private readonly Queue<byte[]> _in = new Queue<byte[]>();
        private readonly List<byte> _out = new List<byte>();
        private bool _open;
        private bool _away;
        private bool _inputReports = true;
        private bool _pinging;
        private DateTime _nextPing;
        private bool _pageWrite;
        private byte _flashCommand = (byte)BootLoaderMessageCode.BOOT_CMD_PFLASH;
        private readonly SortedDictionary<uint, byte[]> _image = new SortedDictionary<uint, byte[]>();

        private SimulatedDevice(string file)
        {
            _file = file;
            _d = JsonConvert.DeserializeObject<DeviceDescription>(File.ReadAllText(file));
            _pinging = _d.Bootloader;
        }

        public static SimulatedDevice Get(string file)
        {
            lock (_devices)
            {
                SimulatedDevice device;
                if (!_devices.TryGetValue(file, out device))
                {
                    device = new SimulatedDevice(file);
                    _devices[file] = device;
                }
                return device;
            }
        }

        public static void Eject(string mountPoint)
        {
            SimulatedDevice[] devices;
            lock (_devices)
            {
                devices = _devices.Values.ToArray();
            }
            foreach (var device in devices.Where(x => x.DrivePath == mountPoint.TrimEnd('/')))
            {
                lock (device._lock)
                {
                    device.Unmount();
                }
                device.Reboot(false, false);
            }
        }

        /// <summary>
        /// The cable is pulled: the unit leaves and does not come back, and its drive goes at once,
        /// even with files open on it.
        /// </summary>
        public static void Unplug(string file)
        {
            var device = Get(Path.GetFullPath(file));
            lock (device._lock)
            {
                device._away = true;
                device._open = false;
                device.Unmount(true);
            }
            Raise(device.DevicePath, DeviceChangeType.DeviceRemoved);
        }

        public bool Present
        {
            get { lock (_lock) { return !_away; } }
        }

        public string DevicePath
        {
            get { return String.Format(@"\\?\hid#vid_{0:x4}&pid_{1:x4}#{2}#{{4d1e55b2-f16f-11cf-88cb-001111000030}}", _d.VendorID, _d.ProductID, _d.Serial); }
        }

        public bool EnableInputReports
        {
            get { lock (_lock) { return _inputReports; } }
            set
            {
                lock (_lock)
                {
                    _inputReports = value;
                    if (!value)
                        _in.Clear();
                }
            }
        }

        public bool IsOpen
        {
            get { lock (_lock) { return _open; } }
        }

        public void Open()
        {
            lock (_lock)
            {
                if (_away)
                    throw new IOException("The device is not attached");
                _open = true;
            }
        }

        public void Close()
        {
            lock (_lock) { _open = false; }
        }

        public void Dispose()
        {
            Close();
        }

        public void InitUsb()
        {
        }

        public void CloseUsb()
        {
        }

        public uint OutputReportLength { get { return ReportLength; } }
        public ushort VendorID { get { return _d.VendorID; } }
        public ushort ProductID { get { return _d.ProductID; } }
        public ushort VersionNumber { get { return _d.VersionNumber; } }
        public ushort VersionMajor { get { return _d.VersionMajor; } }
        public ushort VersionMinor { get { return _d.VersionMinor; } }
        public ushort VersionRev { get { return _d.VersionRev; } }

        private string DrivePath
        {
            get { return Path.ChangeExtension(_file, ".drive"); }
        }

        public byte[] ReadInputReport(int millisecondsTimeout)
        {
            lock (_lock)
            {
                var until = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
                while (true)
                {
                    if (!_open)
                        throw new IOException("The device has not been opened");
                    if (!_inputReports)
                        return null;
                    if (_in.Count > 0)
                        return _in.Dequeue();
                    var now = DateTime.UtcNow;
                    // The bootloader pings the host until the host answers with NAK_PING.
                    if (_pinging && now >= _nextPing)
                    {
                        _nextPing = now.AddMilliseconds(PingPeriodMS);
                        return ToReports(BootFrame(BootLoaderMessageCode.BOOT_CMD_PING, null))[0];
                    }
                    if (now >= until)
                        return null;
                    var wake = _pinging && _nextPing < until ? _nextPing : until;
                    Monitor.Wait(_lock, wake - now);
                }
            }
        }

        public void WriteOutputReport(byte[] report, int millisecondsTimeout)
        {
            lock (_lock)
            {
                if (!_open)
                    throw new IOException("The device has not been opened");
                _out.AddRange(report.Skip(3).Take(report[2]));
                while (_d.Bootloader ? BootRequest() : AppRequest())
                {
                }
                Monitor.PulseAll(_lock);
            }
        }

        private bool AppRequest()
        {
            if (_out.Count >= 2 && (_out[0] != 0xDB || _out[1] != 0xFE))
                _out.Clear();
            if (_out.Count < 8)
                return false;
            var head = _out.Take(8).ToArray();
            if (Get16(head, 6) != CheckSum(head, 6))
            {
                _out.Clear();
                return false;
            }
            var length = Get16(head, 4);
            if (_out.Count < 8 + length)
                return false;
            var frame = _out.Take(8 + length).ToArray();
            _out.RemoveRange(0, frame.Length);
            byte[] data = null;
            if (length > 0)
            {
                data = frame.Skip(8).Take(length - 4).ToArray();
                if (Get16(frame, frame.Length - 4) != CheckSum(data, data.Length) || Get16(frame, frame.Length - 2) != 0xBCAD)
                    return true;
            }
            var code = (DelBinMessages)Get16(head, 2);
            switch (code)
            {
                case DelBinMessages.DELBIN_VERSION:
                    var version = new byte[180];
                    Put(version, 4, _d.Company, 32);
                    Put(version, 36, _d.ProductName, 32);
                    Put(version, 68, _d.Firmware, 32);
                    Put(version, 100, _d.GpsFirmware, 48);
                    Put(version, 148, _d.Serial, 16);
                    Put(version, 164, _d.Extra, 16);
                    Answer(code, version);
                    break;
                case DelBinMessages.DELBIN_READ_APP_MODE:
                    Answer(code, new[] { _d.AppMode });
                    break;
                case DelBinMessages.DELBIN_TABLE_VERSION:
                    var table = Table(data[0]);
                    Answer(code, new[] { table == null ? (byte)255 : table.Version });
                    break;
                case DelBinMessages.DELBIN_READ_TABLE:
                    table = Table(data[0]);
                    if (table == null || table.Version != data[1])
                        break;
                    var chunk = new StringBuilder();
                    foreach (var row in table.Rows)
                    {
                        if (chunk.Length > 0 && Encoding.UTF8.GetByteCount(chunk + row) > TableChunk)
                        {
                            Answer(code, Encoding.UTF8.GetBytes(chunk.ToString()));
                            chunk.Clear();
                        }
                        chunk.Append(row).Append("\r\n");
                    }
                    if (chunk.Length > 0)
                        Answer(code, Encoding.UTF8.GetBytes(chunk.ToString()));
                    Answer(code, null);
                    break;
                case DelBinMessages.DELBIN_WRITE_TABLE:
                    var error = WriteTable(data);
                    Save();
                    Answer(code, error == null ? null : Encoding.UTF8.GetBytes(error));
                    break;
                case DelBinMessages.DELBIN_APPLY_DEFAULT_SETTINGS:
                    var settings = Table(7);
                    if (settings != null)
                    {
                        for (int i = 0; i < settings.Rows.Count; i++)
                        {
                            var fields = Fields(settings.Rows[i]);
                            if (fields.Count > 2 && fields[2].Trim().Length > 0)
                                settings.Rows[i] = fields[0] + "," + fields[2] + "," + fields[2];
                        }
                        Save();
                    }
                    break;
                case DelBinMessages.DELBIN_RESET_DEVICE_REQ:
                    Reboot(false, false);
                    break;
                case DelBinMessages.DELBIN_RESET_DEVICE_FOR_FLASH:
                    Reboot(true, false);
                    break;
                case DelBinMessages.DELBIN_RESET_FOR_MASS_STORAGE:
                    Reboot(false, true);
                    break;
            }
            return true;
        }

        private string WriteTable(byte[] data)
        {
            var table = Table(data[0]);
            if (table == null)
                return "Unknown table " + data[0];
            if (table.Version != data[1])
                return "Wrong version " + table.Version;
            var keyFields = table.Id == TrackBlocksTable ? 3 : 1;
            foreach (var line in Lines(Encoding.UTF8.GetString(data, 2, data.Length - 2)))
            {
                var fields = Fields(line);
                if (fields[0] == "d" && fields.Count == 2)
                {
                    if (fields[1] == "*")
                        table.Rows.Clear();
                    else
                        table.Rows.RemoveAll(r => Key(r, 1) == Key(fields[1], 1));
                }
                else if (fields[0] == "i" && fields.Count > 1)
                {
                    var row = line.Substring(2);
                    if (AutoIdTables.Contains(table.Id))
                    {
                        var ids = table.Rows.Select(r => { long id; return long.TryParse(Key(r, 1), out id) ? id : 0; });
                        row = (ids.DefaultIfEmpty(0).Max() + 1) + "," + row;
                    }
                    else
                    {
                        table.Rows.RemoveAll(r => Key(r, keyFields) == Key(row, keyFields));
                    }
                    table.Rows.Add(row);
                }
                else
                {
                    return "Bad command: " + line;
                }
            }
            return null;
        }

        private bool BootRequest()
        {
            if (_pageWrite)
            {
                // Page layout: address (4), check (4), 256 data bytes, length (4). The check is the
                // address XOR-ed with every data byte.
                if (_out.Count < 268)
                    return false;
                var page = _out.Take(268).ToArray();
                _out.RemoveRange(0, 268);
                _pageWrite = false;
                var address = Get32(page, 0);
                uint check = address;
                for (int i = 8; i < 264; i++)
                    check ^= page[i];
                if (check == Get32(page, 4) && !_d.RefusesWrites)
                {
                    _image[address] = page.Skip(8).Take((int)Get32(page, 264)).ToArray();
                    Reply(_flashCommand, null);
                }
                return true;
            }
            if (_out.Count < 4)
                return false;
            if (_out[0] != 0x9C || _out[2] != 0xFD || _out[3] != (0x61 ^ _out[1]))
            {
                _out.Clear();
                return false;
            }
            var command = _out[1];
            if (command == FastWrite)
            {
                // Fast write: marker (4), address (4), length (2), data, then the XOR of everything
                // after the marker.
                if (_out.Count < 10)
                    return false;
                var size = 11 + _out[8] + _out[9] * 256;
                if (_out.Count < size)
                    return false;
                var block = _out.Take(size).ToArray();
                _out.RemoveRange(0, size);
                byte check = 0;
                for (int i = 4; i < size; i++)
                    check ^= block[i];
                if (check == 0 && !_d.RefusesWrites)
                {
                    _image[Get32(block, 4)] = block.Skip(10).Take(size - 11).ToArray();
                    Reply(_flashCommand, null);
                }
                return true;
            }
            _out.RemoveRange(0, 4);
            switch ((BootLoaderMessageCode)command)
            {
                case BootLoaderMessageCode.NAK_PING:
                    _pinging = false;
                    break;
                case BootLoaderMessageCode.BOOT_CMD_IMEI:
                    Reply(command, Fixed(_d.Serial, 16));
                    Reply((byte)BootLoaderMessageCode.ACK, null);
                    break;
                case BootLoaderMessageCode.BOOT_CMD_PRODUCT_NAME:
                    Reply(command, Fixed(_d.ProductName, 24));
                    Reply((byte)BootLoaderMessageCode.ACK, null);
                    break;
                case BootLoaderMessageCode.BOOT_CMD_FIRMWARE_VERSION:
                    Reply(command, Fixed(_d.Firmware, 24));
                    Reply((byte)BootLoaderMessageCode.ACK, null);
                    break;
                case BootLoaderMessageCode.BOOT_CMD_BLOCK_COUNT:
                    if (_d.BlockCount == null)
                        break;
                    var counts = new byte[8];
                    Put32(counts, 0, (uint)_d.BlockCount[0]);
                    Put32(counts, 4, (uint)_d.BlockCount[1]);
                    Reply(command, counts);
                    Reply((byte)BootLoaderMessageCode.ACK, null);
                    break;
                case BootLoaderMessageCode.BOOT_CMD_EALLFLASH:
                case BootLoaderMessageCode.BOOT_CMD_EDEFFLASH:
                    Reply(command, null);
                    var blocks = _d.BlockCount == null ? 8
                        : _d.BlockCount[command == (byte)BootLoaderMessageCode.BOOT_CMD_EALLFLASH ? 0 : 1];
                    for (int i = 0; i < blocks; i++)
                        Reply((byte)BootLoaderMessageCode.BOOT_CMD_BLOCK_ERASED, null);
                    Reply((byte)BootLoaderMessageCode.BOOT_CMD_TASK_COMPLETE, null);
                    _image.Clear();
                    _d.Firmware = "";
                    Save();
                    break;
                case BootLoaderMessageCode.BOOT_CMD_PFLASH:
                case BootLoaderMessageCode.BOOT_CMD_BFLASH:
                    // Echoed once on receipt and once when ready for the first chunk.
                    _flashCommand = command;
                    Reply(command, null);
                    Reply(command, null);
                    break;
                case BootLoaderMessageCode.BOOT_CMD_WRITE:
                    _pageWrite = true;
                    Reply(_flashCommand, null);
                    break;
                case BootLoaderMessageCode.BOOT_CMD_EOF:
                    _d.Firmware = ImageVersion();
                    Save();
                    break;
                case BootLoaderMessageCode.BOOT_CMD_RESTART:
                    Reply(command, null);
                    Reboot(false, false);
                    break;
            }
            return true;
        }

        /// <summary>
        /// The image's data bytes, taken in address order, carry the firmware version as the ASCII
        /// text "FWVER=" followed by the version and a 0x00 byte, e.g. "FWVER=3.2.0\0". An image
        /// without it leaves no runnable firmware.
        /// </summary>
        private string ImageVersion()
        {
            var text = Encoding.ASCII.GetString(_image.Values.SelectMany(x => x).ToArray());
            var start = text.IndexOf("FWVER=", StringComparison.Ordinal);
            if (start < 0)
                return "";
            start += 6;
            var end = text.IndexOf('\0', start);
            return end < 0 ? "" : text.Substring(start, end - start);
        }

        /// <summary>
        /// The device leaves and comes back. Units before 3.x speak only the bootloader protocol
        /// over USB, and a unit without firmware stays in its bootloader.
        /// </summary>
        private void Reboot(bool bootloader, bool massStorage)
        {
            var path = DevicePath;
            new Thread(() =>
            {
                Thread.Sleep(200);
                lock (_lock)
                {
                    _away = true;
                    _open = false;
                    _in.Clear();
                    _out.Clear();
                    _pageWrite = false;
                    Unmount();
                }
                Raise(path, DeviceChangeType.DeviceRemoved);
                Thread.Sleep(800);
                lock (_lock)
                {
                    _d.Bootloader = bootloader || String.IsNullOrEmpty(_d.Firmware) || _d.VersionMajor < 3;
                    _pinging = _d.Bootloader;
                    _nextPing = DateTime.UtcNow;
                    _d.AppMode = (byte)(massStorage && !_d.Bootloader ? AppMode.MassStorage : AppMode.App);
                    if (_d.AppMode == (byte)AppMode.MassStorage)
                        Mount();
                    _away = false;
                    Save();
                }
                Raise(path, DeviceChangeType.DeviceAdded);
            }) { IsBackground = true }.Start();
        }

        private static void Raise(string path, DeviceChangeType type)
        {
            var handler = Changed;
            if (handler != null)
                handler(path, type);
        }

        private void Mount()
        {
            var storage = Path.ChangeExtension(_file, ".storage");
            Directory.CreateDirectory(storage);
            Directory.CreateDirectory(DrivePath);
            Run("mount", "--bind \"" + storage + "\" \"" + DrivePath + "\"");
        }

        private void Unmount(bool lazy = false)
        {
            if (File.ReadAllText("/proc/mounts").Split('\n').Any(l => l.Split(' ').ElementAtOrDefault(1) == DrivePath))
                Run("umount", (lazy ? "-l " : "") + "\"" + DrivePath + "\"");
        }

        private static void Run(string command, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new IOException(command + " " + arguments + " failed");
            }
        }

        private void Save()
        {
            File.WriteAllText(_file, JsonConvert.SerializeObject(_d, Formatting.Indented));
        }

        private DeviceTable Table(byte id)
        {
            return _d.Tables.FirstOrDefault(x => x.Id == id);
        }

        private void Answer(DelBinMessages code, byte[] data)
        {
            var length = data == null ? 0 : data.Length + 4;
            var frame = new byte[8 + length];
            Put16(frame, 0, 0xFEDB);
            Put16(frame, 2, (ushort)code);
            Put16(frame, 4, (ushort)length);
            Put16(frame, 6, CheckSum(frame, 6));
            if (data != null)
            {
                data.CopyTo(frame, 8);
                Put16(frame, frame.Length - 4, CheckSum(data, data.Length));
                Put16(frame, frame.Length - 2, 0xBCAD);
            }
            Queue(frame);
        }

        private void Reply(byte code, byte[] data)
        {
            Queue(BootFrame((BootLoaderMessageCode)code, data));
        }

        private static byte[] BootFrame(BootLoaderMessageCode code, byte[] data)
        {
            var frame = new byte[] { 0x8C, 0xFD, (byte)code }.Concat(data ?? new byte[0]).ToList();
            frame.Add(frame.Aggregate((byte)0, (x, b) => (byte)(x ^ b)));
            return frame.ToArray();
        }

        private void Queue(byte[] frame)
        {
            if (!_inputReports)
                return;
            foreach (var report in ToReports(frame))
                _in.Enqueue(report);
        }

        private static List<byte[]> ToReports(byte[] frame)
        {
            var reports = new List<byte[]>();
            for (int offset = 0; offset < frame.Length; offset += ReportLength - 3)
            {
                var report = new byte[ReportLength];
                var size = Math.Min(ReportLength - 3, frame.Length - offset);
                report[1] = 0x20;
                report[2] = (byte)size;
                Array.Copy(frame, offset, report, 3, size);
                reports.Add(report);
            }
            return reports;
        }

        private static IEnumerable<string> Lines(string script)
        {
            var line = new StringBuilder();
            var quoted = false;
            foreach (var c in script + "\n")
            {
                if (c == '"')
                    quoted = !quoted;
                if (!quoted && (c == '\r' || c == '\n'))
                {
                    if (line.Length > 0)
                        yield return line.ToString();
                    line.Clear();
                }
                else
                {
                    line.Append(c);
                }
            }
        }

        private static List<string> Fields(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            foreach (var c in line)
            {
                if (c == '"')
                    quoted = !quoted;
                if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString());
            return fields;
        }

        private static string Key(string row, int count)
        {
            return String.Join(",", Fields(row).Take(count).Select(f =>
            {
                f = f.Trim();
                return f.Length > 1 && f[0] == '"' && f[f.Length - 1] == '"' ? f.Substring(1, f.Length - 2).Replace("\"\"", "\"") : f;
            }));
        }

        private static byte[] Fixed(string text, int size)
        {
            var bytes = new byte[size];
            Put(bytes, 0, text, size);
            return bytes;
        }

        private static void Put(byte[] data, int offset, string text, int size)
        {
            var bytes = Encoding.ASCII.GetBytes(text ?? "");
            Array.Copy(bytes, 0, data, offset, Math.Min(size, bytes.Length));
        }

        private static ushort CheckSum(byte[] data, int length)
        {
            uint sum = 0;
            for (int i = 0; i < length; i += 2)
            {
                sum += data[i];
                if (i + 1 < length)
                    sum += data[i + 1] * 256u;
            }
            return (ushort)(65536 - sum);
        }

        private static ushort Get16(byte[] data, int offset)
        {
            return (ushort)(data[offset] + data[offset + 1] * 256);
        }

        private static uint Get32(byte[] data, int offset)
        {
            return Get16(data, offset) + Get16(data, offset + 2) * 65536u;
        }

        private static void Put16(byte[] data, int offset, ushort value)
        {
            data[offset] = (byte)value;
            data[offset + 1] = (byte)(value >> 8);
        }

        private static void Put32(byte[] data, int offset, uint value)
        {
            Put16(data, offset, (ushort)value);
            Put16(data, offset + 2, (ushort)(value >> 16));
        }
    }
}
