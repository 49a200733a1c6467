using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using AldeFen.Common.Devices.Usb;
using AldeFen.Common.Devices.Usb.Factory;
using inReach.Sync;
using Newtonsoft.Json;
using SyncRestClient;

namespace SyncExample
{
    /// <summary>
    /// Runs one sync the way the apps do through SyncManager, printing every status and error.
    /// Usage: SyncExample.exe USERNAME PASSWORD [imei=IMEI] [color=Green|Blue] [reinstall=yes|no]
    /// [environment=local] [wait=SECONDS]
    /// With config=FILE first (SyncExample.exe config=FILE [wait=SECONDS]) it does not sync: it
    /// applies the device configuration FILE to the unit with DeviceConfig and prints it.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            var options = args.Skip(args.Length > 0 && args[0].StartsWith("config=") ? 0 : 2).Select(a => a.Split(new[] { '=' }, 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
            Func<string, string, string> option = (name, fallback) => options.ContainsKey(name) ? options[name] : fallback;

            if (options.ContainsKey("config"))
            {
                // DeviceConfig works on the connected unit, so wait for it as SyncManager does.
                var connected = new ManualResetEvent(false);
                var devices = DeviceManagerFactory.GetManager(Platform.WINDOWS);
                devices.DeviceConnected += device => connected.Set();
                devices.Connect();
                if (!connected.WaitOne(TimeSpan.FromSeconds(int.Parse(option("wait", "600")))))
                {
                    Console.WriteLine("TIMEOUT connected=False");
                    return 1;
                }
                var config = new DeviceConfig();
                var applied = false;
                try
                {
                    AldeFenBinaryInstance.Instance.Device.Open();
                    config.Load(options["config"]);
                    applied = config.ApplyUpdates(AldeFenBinaryInstance.Instance);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR " + ex.GetType().Name + ": " + ex.Message);
                }
                Console.WriteLine("APPLIED " + applied);
                config.Store(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.WriteLine();
                devices.Disconnect();
                return applied ? 0 : 1;
            }

            var finished = new ManualResetEvent(false);
            var failed = false;
            var answered = new List<SyncStatus>();
            var manager = new SyncManager(new SyncManager.Config
            {
                Platform = Platform.WINDOWS,
                OsVersion = Environment.OSVersion.ToString(),
                AppVersion = typeof(Program).Assembly.GetName().Version.ToString(),
                Environment = option("environment", ConfigurationManager.AppSettings["SyncEnvironment"])
            });
            manager.Username = args.Length > 0 ? args[0] : null;
            manager.Password = args.Length > 1 ? args[1] : null;

            manager.SyncError += ex =>
            {
                var serverError = ex as ServerError;
                Console.WriteLine("ERROR " + ex.GetType().Name + ": " + (serverError == null ? ex.Message : serverError.Error.GetType().Name + " " + JsonConvert.SerializeObject(serverError.Error)));
                failed = true;
                finished.Set();
            };
            manager.SyncStatusChanged += (status, message, data) =>
            {
                Console.WriteLine("STATUS " + status + (message != null ? " " + message : "") + (data != null ? " [" + data + "]" : ""));
                switch (status)
                {
                    case SyncStatus.NeedIMEI:
                    case SyncStatus.NeedColor:
                        // Without an answer the user has cancelled the question; a 1.x unit asks
                        // again when it restarts after its install, and the run ends there.
                        if (option(status == SyncStatus.NeedIMEI ? "imei" : "color", null) == null || answered.Contains(status))
                        {
                            finished.Set();
                            break;
                        }
                        answered.Add(status);
                        if (status == SyncStatus.NeedIMEI)
                            manager.IncomingIMEI = option("imei", null);
                        else
                            manager.DeviceType = (DeviceColor)Enum.Parse(typeof(DeviceColor), option("color", null));
                        ThreadPool.QueueUserWorkItem(x => manager.ConnectDevice(null, null));
                        break;
                    case SyncStatus.PossibleBrickedDevice:
                        if (option("reinstall", "no") == "yes")
                            ThreadPool.QueueUserWorkItem(x => manager.GetAndInstallFirmwareForBrickedDevice());
                        else
                            finished.Set();
                        break;
                    case SyncStatus.Complete:
                        // "No updates found" comes before the steps run; the run ends with a bare Complete.
                        // A 1.x unit is left disconnected to restart after its install and ends above.
                        if (message == null && manager.Connected)
                            finished.Set();
                        break;
                }
            };

            manager.CheckForAppUpdate();
            manager.ConnectDevice(null, null);
            if (!finished.WaitOne(TimeSpan.FromSeconds(int.Parse(option("wait", "600")))))
            {
                Console.WriteLine("TIMEOUT connected=" + manager.Connected);
                failed = true;
            }
            if (manager.UnassignedDevice)
                Console.WriteLine("UNASSIGNED device");
            manager.Dispose();
            return failed ? 1 : 0;
        }
    }
}
