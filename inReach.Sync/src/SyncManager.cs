/*
 * Syncs a USB device with a web service. It connects through a platform-specific device manager,
 * reads the device's version and IMEI, asks the service which firmware and data updates apply, and
 * runs them as an ordered list of steps. Device status events arrive in
 * SyncDevice_DeviceChangedEvent. A first Connected event fetches the IMEI asynchronously and
 * queues a check on CheckDataRunner, whose background task calls CheckAllSyncDataImpl to build
 * _syncSteps. ExecuteAllSteps then runs that list, restarts the device and reports to the server,
 * and can queue another check after a firmware install. _syncingLock serializes building and
 * running the list with device teardown, and device errors reach the running steps through
 * _syncErrors.
 */
using Common.Devices.Sync;
using static Common.Devices.Sync.inReachSE;
using AldeFen.Common.Attributes;
using AldeFen.Common.Devices.Usb;
using AldeFen.Common.Devices.Usb.Factory;
using AldeFen.Common.Devices.Usb.Interfaces;
using MsgCodes = AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using inReach.Sync.Resources;
using SyncRestClient;
using SyncRestClient.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace inReach.Sync
{
	public class SyncManager : IDisposable
	{
		/// <summary>
		/// Startup values the constructor copies into the manager. Environment goes through the
		/// Environment setter, so it is logged and raises EnvironmentChanged.
		/// </summary>
		public struct Config
		{
			public Platform Platform
			{
				get;
				set;
			}

			public string OsVersion
			{
				get;
				set;
			}

			public string AppVersion
			{
				get;
				set;
			}

			public string Environment
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Runs check requests one at a time on a single background task. A true entry in the queue
		/// means run CheckAllSyncDataImpl; a false entry means stop once the requests queued before
		/// it have run.
		/// </summary>
		internal class CheckDataRunner : IDisposable
		{
			private SyncManager _manager;

			private Task _runner;

			private BlockingCollection<bool> _toRun = new BlockingCollection<bool>();

			internal CheckDataRunner(SyncManager m)
			{
				this._manager = m;
				// The consumer task starts as soon as the runner exists, so checks can be queued
				// before any device connects.
				this.Start();
			}

			internal void ScheduleRun()
			{
				// Coalesces requests: while a request is still waiting in the queue, a new one is
				// dropped, because the waiting run reads current state anyway. A run already taken
				// off the queue does not count, so one more request can wait behind it.
				if (this._toRun.Count > 0)
				{
					return;
				}
				this._toRun.Add(true);
			}

			internal void StopRunning()
			{
				// Added behind any waiting true entries, so those checks still run before the loop
				// exits.
				this._toRun.Add(false);
			}

			internal void Start()
			{
				this._runner = Task.Factory.StartNew(delegate
				{
					this.Consumer();
				});
			}

			private void Consumer()
			{
				while (true)
				{
					// Take blocks until an entry arrives. Each true runs one full check on this
					// task, so checks started from here never overlap.
					if (!this._toRun.Take())
					{
						break;
					}
					SyncManager._log.Debug("Calling CheckAllSyncDataImpl");
					this._manager.CheckAllSyncDataImpl();
				}
				SyncManager._log.Debug("Exiting consumer...!");
			}

			public void Dispose()
			{
				if (this._runner != null)
				{
					this.StopRunning();
					// Waits for the consumer to reach the false entry, including any check in
					// progress, before releasing the task. A second Dispose finds _runner null and
					// does nothing.
					this._runner.Wait();
					this._runner.Dispose();
					this._runner = null;
					this._manager = null;
					GC.SuppressFinalize(this);
				}
			}
		}

		protected static readonly ILog _log;

		private readonly SyncManager.CheckDataRunner _checkDataRunner;

		private SyncInfo _syncInfo;

		private Platform _platform;

		private const string _appName = "SyncApp";

		private readonly string _appVersion;

		private IDeviceManager _devMgr;

		private string _username;

		private DeviceColor _deviceType = DeviceColor.None;

		private string _password;

		/// <summary>
		/// Read once per instance from app settings. CheckForFirmwareUpdate clears it after the
		/// first same-version install it allows.
		/// </summary>
		private bool _forceFirmwareUpdate = SyncManager.GetForceFirmwareUpdate();

		private SyncDevice _syncDevice;

		private DeviceVersion _deviceVersionInfo;

		/// <summary>
		/// Set by a PossibleBrickedDevice status and cleared when a device reports a usable IMEI.
		/// While set, settings reads, map tasks and the tracking-interval read are skipped.
		/// </summary>
		private bool _devicePossiblyBricked = false;

		/// <summary>
		/// Holds errors the device raises during steps. ExecuteAllSteps checks it after each step,
		/// and SendErrors drains it into error reports.
		/// </summary>
		private readonly ConcurrentQueue<Exception> _syncErrors = new ConcurrentQueue<Exception>();

		/// <summary>
		/// Parsed from the device serial number; every server call for this device is keyed by it.
		/// </summary>
		private long? _imei = null;

		private DeviceSettings _settingsMgr;

		/// <summary>
		/// IMEI entered by the user for devices that report none. insertIMEIIntoDeviceInfo reads
		/// it, and a disconnect clears it.
		/// </summary>
		private string _incomingIMEI = string.Empty;

		/// <summary>
		/// Held while the step list is built or run and while the device is torn down. Monitor is
		/// reentrant, so CheckAllSyncDataImpl can reconnect while holding it without blocking
		/// itself.
		/// </summary>
		private readonly object _syncingLock = new object();

		private readonly object _connectedLock = new object();

		private bool _connected;

		private string _osVersion;

		/// <summary>
		/// Ordered work list filled by CheckForFirmwareUpdate, getSyncData and
		/// GetAndInstallFirmwareForBrickedDevice, and run in order by ExecuteAllSteps. It is
		/// cleared before each check builds it and after each run.
		/// </summary>
		private List<SyncTaskStep> _syncSteps = new List<SyncTaskStep>();

		private string _environment;

		/// <summary>
		/// Set true at the start of every check and false when getSyncData fails. It decides
		/// whether CheckAllSyncDataImpl runs the steps without user action.
		/// </summary>
		public bool AllowAutoContinue { get; set; }

		/// <summary>
		/// Both username and password must be non-empty. GetSyncInfoIfNeeded demands this for
		/// provisioned devices.
		/// </summary>
		private bool HaveCredentials
		{
			get
			{
				return !string.IsNullOrEmpty(this._username) && !string.IsNullOrEmpty(this._password);
			}
		}

		private string AccountApiUrl
		{
			get
			{
				string environment = this.Environment;
				string result;
				if (!(environment == "local"))
				{
					if (!(environment == "dev") && !(environment == "int"))
					{
						if (!(environment == "test"))
						{
							if (!(environment == "stage"))
							{
								if (string.IsNullOrWhiteSpace(this.Environment))
								{
									result = EnumValues.GetStringValue(AccountApiServer.Production, null);
								}
								else
								{
									result = "http://" + this.Environment + ":53540";
								}
							}
							else
							{
								result = EnumValues.GetStringValue(AccountApiServer.Stage, null);
							}
						}
						else
						{
							result = EnumValues.GetStringValue(AccountApiServer.Test, null);
						}
					}
					else
					{
						result = EnumValues.GetStringValue(AccountApiServer.Developer, null);
					}
				}
				else
				{
					result = EnumValues.GetStringValue(AccountApiServer.LocalHost, null);
				}
				return result;
			}
		}

		public string IncomingIMEI
		{
			get
			{
				return this._incomingIMEI;
			}
			set
			{
				SyncManager._log.Debug("Set IMEI to: " + value);
				this._incomingIMEI = value;
			}
		}

		public DeviceColor DeviceType
		{
			get
			{
				return this._deviceType;
			}
			set
			{
				this._deviceType = value;
			}
		}

		public string Username
		{
			get
			{
				return this._username;
			}
			set
			{
				this._username = value;
			}
		}

		/// <summary>
		/// Reset at the start of getSyncData and set when the server reports the device as
		/// unassigned.
		/// </summary>
		public bool UnassignedDevice
		{
			get;
			private set;
		}

		public string Password
		{
			get
			{
				return this._password;
			}
			set
			{
				this._password = value;
			}
		}

		/// <summary>
		/// Created on first use for the current _syncDevice and dropped on disconnect, so a new
		/// device gets a fresh instance.
		/// </summary>
		private DeviceSettings SettingsManager
		{
			get
			{
				if (this._settingsMgr == null)
				{
					this._settingsMgr = new DeviceSettings(this._syncDevice);
				}
				return this._settingsMgr;
			}
		}

		private DeviceMaps MapsManager { get; set; }

		/// <summary>
		/// True only when the flag is set and the device manager also reports a connection. A
		/// device that vanishes without a NotConnected event therefore still reads as disconnected.
		/// </summary>
		public bool Connected
		{
			get
			{
				bool result;
				lock (this._connectedLock)
				{
					result = (this._connected && this._devMgr.IsConnected());
				}
				return result;
			}
			set
			{
				lock (this._connectedLock)
				{
					this._connected = value;
				}
			}
		}

		public List<SyncTaskStep> SyncSteps
		{
			get
			{
				return this._syncSteps;
			}
		}

		public event EventHandler EnvironmentChanged;

		/// <summary>
		/// A blank or missing ForceFirmwareUpdate means false. Any other text goes to bool.Parse,
		/// which throws unless the value is true or false, and that fails construction because this
		/// runs in a field initializer.
		/// </summary>
		private static bool GetForceFirmwareUpdate()
		{
			string s = ConfigurationManager.AppSettings["ForceFirmwareUpdate"];
			bool result;
			if (string.IsNullOrWhiteSpace(s))
			{
				result = false;
			}
			else
			{
				result = bool.Parse(s);
			}
			return result;
		}

		public event SyncManagerErrorHandler SyncError;

		public event SyncStatusChangedHandler SyncStatusChanged;

		static SyncManager()
		{
			SyncManager._log = LogManager.GetLogger(typeof(SyncManager));
		}

		public SyncManager(SyncManager.Config config)
		{
			this.AllowAutoContinue = true;
			// Creating the runner starts its background task before the other fields are set; it
			// stays idle until a check is scheduled.
			this._checkDataRunner = new SyncManager.CheckDataRunner(this);
			this._appVersion = config.AppVersion;
			this._osVersion = config.OsVersion;
			// Goes through the property setter, which logs the resolved account URL and raises
			// EnvironmentChanged.
			this.Environment = config.Environment;
			this._platform = config.Platform;
			if (this.SyncStatusChanged != null)
			{
				this.SyncStatusChanged(SyncStatus.NotConnected, null, null);
			}
		}

		~SyncManager()
		{
			// Runs the same teardown as Dispose: it stops the runner and disconnects the device.
			this.Dispose();
		}

		/// <summary>
		/// Handles every device status. It records version data and the bricked flag, forwards the
		/// status to subscribers, and then reacts to connect and disconnect.
		/// </summary>
		private void SyncDevice_DeviceChangedEvent(SyncStatus status, string message = null, object data = null)
		{
			SyncManager._log.Info("SyncDevice_DeviceChangedEvent: " + status + ", Message: " + message);
			if (data != null && data is DeviceVersion)
			{
				this.haveDeviceVersionInfo(data as DeviceVersion);
			}
			if (status == SyncStatus.PossibleBrickedDevice)
			{
				this._devicePossiblyBricked = true;
			}
			if (this.SyncStatusChanged != null)
			{
				this.SyncStatusChanged(status, message, data);
			}
			if (status == SyncStatus.Connected)
			{
				lock (this._connectedLock)
				{
					// Only the first Connected after a disconnect starts the IMEI read. Further
					// Connected events are ignored while the flag is set.
					if (!this._connected)
					{
						this._connected = true;
						// The reply goes to deviceAttachedRetrievedIMEIHandler, which schedules
						// the sync check.
						this._syncDevice.GetIMEIAsync(new Action<DeviceVersion>(this.deviceAttachedRetrievedIMEIHandler));
					}
				}
				return;
			}
			if (status == SyncStatus.NotConnected)
			{
				SyncManager._log.Info("Device disconnected, resetting sync manager data");
				// Clears per-device state under the connection lock. The next device then starts
				// without this one's settings manager, IMEI input, color or sync info.
				lock (this._connectedLock)
				{
					this._settingsMgr = null;
					this._connected = false;
					this._incomingIMEI = string.Empty;
					this._deviceType = DeviceColor.None;
					this._syncInfo = null;
				}
			}
		}

		/// <summary>
		/// When IsOffInReach3 holds, the device is only switched to app mode and no check is
		/// scheduled. Otherwise the info is recorded, and a check is queued if it carries an IMEI.
		/// A missing IMEI is handled inside haveDeviceVersionInfo, which may ask the user for it.
		/// </summary>
		private void deviceAttachedRetrievedIMEIHandler(DeviceVersion devInfo)
		{
			try
			{
				if (devInfo.IsOffInReach3())
				{
					this._syncDevice.ChangeToAppMode();
				}
				else
				{
					this.haveDeviceVersionInfo(devInfo);
					if (!devInfo.NoImei())
					{
						this.CheckRunner.ScheduleRun();
					}
				}
			}
			catch (Exception ex)
			{
				this.SyncError(ex);
			}
		}

		/// <summary>
		/// Null or empty arguments keep the stored credentials, so a reconnect can pass the current
		/// values or nothing. The old device and manager are always torn down before new ones are
		/// built.
		/// </summary>
		public void ConnectDevice(string username, string password)
		{
			if (!string.IsNullOrEmpty(username))
			{
				this._username = username;
			}
			if (!string.IsNullOrEmpty(password))
			{
				this._password = password;
			}
			this.DisposeDeviceAndManager();
			this.BuildDeviceAndManager();
		}

		private void BuildDeviceAndManager()
		{
			this._devMgr = DeviceManagerFactory.GetManager(this._platform);
			this._syncDevice = new SyncDevice(this._devMgr, this._syncingLock);
			// Handlers are attached before Connect so that status events raised while connecting
			// are not lost.
			this._syncDevice.DeviceChanged += new DeviceStatusChange(this.SyncDevice_DeviceChangedEvent);
			this._syncDevice.DeviceError += new DeviceSyncErrorHandler(this.SyncDevice_DeviceError);
			this._syncDevice.Connect();
		}

		private void SyncDevice_DeviceError(Exception ex)
		{
			this._syncErrors.Enqueue(ex);
			this.SyncError(ex);
		}

		private void DisposeDeviceAndManager()
		{
			// Taking the sync lock makes teardown wait for a running step list or check, instead
			// of removing the device while they use it.
			lock (this._syncingLock)
			{
				if (this._syncDevice != null)
				{
					this._syncDevice.DiscardReadData();
					// Unsubscribing stops a discarded device from raising events into this
					// manager.
					this._syncDevice.DeviceChanged -= new DeviceStatusChange(this.SyncDevice_DeviceChangedEvent);
					this._syncDevice.DeviceError -= new DeviceSyncErrorHandler(this.SyncDevice_DeviceError);
					this._syncDevice.Disconnect();
					this._syncDevice = null;
				}
				if (this._devMgr != null)
				{
					this._devMgr.Disconnect();
					this._devMgr = null;
				}
				this.Connected = false;
			}
		}

		/// <summary>
		/// Turns version info into _imei, _syncInfo and _deviceVersionInfo. Every failure goes to
		/// SyncError rather than the caller: a null argument, a missing IMEI, an unparsable serial
		/// number, or a credentials error from GetSyncInfoIfNeeded. _deviceVersionInfo is assigned
		/// last, so it changes only when all earlier steps succeed.
		/// </summary>
		private void haveDeviceVersionInfo(DeviceVersion devInfo)
		{
			try
			{
				if (devInfo == null)
				{
					throw new Exception("Unrecognized device response. \n(no device information)");
				}
				if (devInfo != null && !devInfo.BadImei())
				{
					SyncManager._log.InfoFormat("Synced to device: " + devInfo);
					this._devicePossiblyBricked = false;
				}
				// insertIMEIIntoDeviceInfo returns true when it filled in the IMEI, false when
				// none is available, and null when it asked the user through NeedIMEI. Null stops
				// here until a later call supplies the IMEI.
				if (devInfo.NoImei())
				{
					bool? inserted = this.insertIMEIIntoDeviceInfo(devInfo);
					if (inserted.HasValue && !inserted.Value)
					{
						throw new Exception(RESOURCES_SYNCAPP.SYNCAPP_ERROR_NO_IMEI);
					}
					if (!inserted.HasValue)
					{
						return;
					}
				}
				this._imei = long.Parse(devInfo.serialNum);
				this.GetSyncInfoIfNeeded();
				SyncManager._log.InfoFormat("Sync Url: " + this._syncInfo.SyncURL);
				this._deviceVersionInfo = devInfo;
			}
			catch (Exception e)
			{
				if (this.SyncError != null)
				{
					this.SyncError(e);
				}
			}
		}

		/// <summary>
		/// Only OneX devices accept a user-supplied IMEI. A numeric IncomingIMEI on a OneX replaces
		/// serialNum and returns true; on other products it returns false. With no numeric input, a
		/// OneX raises NeedIMEI and returns null (for example IncomingIMEI "abc" on a D1), while
		/// other products return false.
		/// </summary>
		private bool? insertIMEIIntoDeviceInfo(DeviceVersion devInfo)
		{
			if (devInfo.NoImei())
			{
				long parsedImei = 0L;
				if (this._incomingIMEI != string.Empty && long.TryParse(this._incomingIMEI, out parsedImei))
				{
					if (this.GetProductType(devInfo, null) == ProductType.OneX)
					{
						devInfo.serialNum = this._incomingIMEI;
						return true;
					}
				}
				else
				{
					if (this.GetProductType(devInfo, null) == ProductType.OneX)
					{
						this.SyncStatusChanged(SyncStatus.NeedIMEI, null, null);
						return null;
					}
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Queries the server on a thread-pool thread so the caller does not wait. A result is
		/// reported as PotentialAppUpdateAvailable, and errors are only logged.
		/// </summary>
		public void CheckForAppUpdate()
		{
			ThreadPool.QueueUserWorkItem(delegate(object x)
			{
				try
				{
					ApplicationInfo latestSyncAppVersionInfo = this.GetLatestSyncAppVersionInfo();
					if (latestSyncAppVersionInfo != null && this.SyncStatusChanged != null)
					{
						this.SyncStatusChanged(SyncStatus.PotentialAppUpdateAvailable, null, latestSyncAppVersionInfo);
					}
				}
				catch (Exception ex)
				{
					SyncManager._log.Error(ex);
				}
			});
		}

		/// <summary>
		/// Called from the runner task. Reads the device, decides on firmware and data updates and
		/// fills _syncSteps. Unless getSyncData turned AllowAutoContinue off, it then queues the
		/// steps to run.
		/// </summary>
		private void CheckAllSyncDataImpl()
		{
			this.AllowAutoContinue = true;
			bool lockTaken = false;
			try
			{
				// TryEnter does not wait: when another thread holds the lock, this check ends
				// without doing anything.
				if (!Monitor.TryEnter(this._syncingLock))
				{
					SyncManager._log.Debug("Currently syncing; lock not taken.");
				}
				else
				{
					lockTaken = true;
					if (!this.Connected)
					{
						this.SyncStatusChanged(SyncStatus.NotConnected, null, null);
						// Reconnecting raises a new Connected event, which schedules a new check,
						// so this run stops here.
						this.ConnectDevice(this._username, this._password);
						SyncManager._log.Info("Not connected; exiting CheckAllSyncDataImpl");
					}
					else
					{
						this._syncDevice.ChangeToAppMode();
						bool possiblyCorrupt = false;
						// A synchronous read, unlike the asynchronous one on connect, so the
						// decisions below use current device data.
						DeviceVersion deviceVersion = this._syncDevice.GetIMEI(out possiblyCorrupt);
						if (deviceVersion != null)
						{
							this.haveDeviceVersionInfo(deviceVersion);
						}
						else
						{
							this.SyncStatusChanged(SyncStatus.PossibleBrickedDevice, null, null);
							return;
						}
						// Still null when haveDeviceVersionInfo failed or is waiting for a user
						// IMEI; its error or NeedIMEI has already been raised.
						if (this._deviceVersionInfo == null)
						{
							return;
						}
						// A D1 that reports no firmware version needs the user's color choice,
						// which ParseHardwareVersion uses as the hardware minor. The check ends
						// here until DeviceType is set.
						if (this._deviceVersionInfo.productName == "D1" && this._deviceVersionInfo.firmwareVer == null && this.DeviceType == DeviceColor.None)
						{
							this.SyncStatusChanged(SyncStatus.NeedColor, null, null);
							return;
						}
						this.SyncStatusChanged(SyncStatus.DetermingUpdates, null, null);
						this.GetSyncInfoIfNeeded();
						// Starts from an empty list so that steps from an earlier check do not run
						// twice.
						this._syncSteps.Clear();
						bool firmwareUpdate = this.CheckForFirmwareUpdate();
						// Data steps are built only for provisioned, non-OneX devices with no
						// pending firmware. When firmware is pending, only the install step is
						// queued. The argument here is always true, because firmwareUpdate is
						// false on this branch.
						if (this.GetProductType(this._deviceVersionInfo, null) != ProductType.OneX && !firmwareUpdate && this._syncInfo.Provisioned)
						{
							this.getSyncData(!firmwareUpdate);
						}
						else if (!firmwareUpdate)
						{
							this.SyncStatusChanged(SyncStatus.Complete, "No updates found", null);
						}
						SyncManager._log.Debug("AllowAutoContinue is " + this.AllowAutoContinue.ToString());
						if (this.AllowAutoContinue)
						{
							SyncManager._log.Info("No firmware update exists, going ahead and executing all steps without requiring interaction...");
							// Runs on a thread-pool thread that blocks on _syncingLock until the
							// finally below releases it.
							this.ExecuteAllStepsASync();
						}
					}
				}
			}
			catch (Exception e)
			{
				if (this.SyncError != null)
				{
					this.SyncError(e);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(this._syncingLock);
				}
			}
		}

		/// <summary>
		/// Loads sync info once per device and reads the IMEI from the device if none is known yet.
		/// The credential check runs on every call, cached or not: a provisioned device without
		/// username and password throws a ServerError that asks the UI to show the login.
		/// </summary>
		public void GetSyncInfoIfNeeded()
		{
			if (this._syncInfo == null)
			{
				if (!this._imei.HasValue)
				{
					bool possiblyCorrupt;
					this._imei = long.Parse(this._syncDevice.GetIMEI(out possiblyCorrupt).serialNum);
				}
				this._syncInfo = this.getSyncInfo(this._imei.Value);
			}
			if (this._syncInfo.Provisioned && !this.HaveCredentials)
			{
				throw new ServerError(new AuthFailureModel
				{
					ReasonCode = AuthFailureModel.ReasonCodeEnum.ProvisionedUserNeedsCreds,
					ActionCode = AuthFailureModel.ActionCodeEnum.ShowLogin
				}, this.AccountApiUrl);
			}
		}

		public void ExecuteAllStepsASync()
		{
			ThreadPool.QueueUserWorkItem(delegate(object x)
			{
				this.ExecuteAllSteps();
			});
		}

		/// <summary>
		/// Runs _syncSteps in order under _syncingLock and stops after the first step that leaves a
		/// device error queued. It then restarts non-OneX devices, reports the result and empties
		/// the list. A step that throws skips the remaining steps; the outer catch submits an error
		/// report, retrying once, and raises SyncError.
		/// </summary>
		public void ExecuteAllSteps()
		{
			SyncManager._log.Info("*** Execute all steps called. ***");
			SyncManager._log.Info("Steps: " + string.Join(", ", from s in this.SyncSteps
			select s.Step.ToString()));
			bool failed = false;
			bool recheck = false;
			try
			{
				// Flushes errors queued before this run so they are not taken as failures of the
				// first step.
				this.SendErrors();
				lock (this._syncingLock)
				{
					this.SyncStatusChanged(SyncStatus.Syncing, null, null);
					using (List<SyncTaskStep>.Enumerator enumerator = this.SyncSteps.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							SyncTaskStep s = enumerator.Current;
							SyncManager._log.Info("Executing step '" + s.Step + "'");
							// getSyncData sets UnassignedDevice when the server reports no owner.
							// Steps that need an owner are skipped, and the others still run.
							if (s.RequiresAssignedDevice && this.UnassignedDevice)
							{
								SyncManager._log.Info("Skipping step '" + s.Step + "' because device is not assigned to a user.");
							}
							else
							{
								if (s.Step == SyncStep.Firmware)
								{
									string firmwareName = "";
									if (s.Data != null)
									{
										firmwareName = (s.Data as FirmewareResponseModel).Name;
									}
									this.SyncStatusChanged(SyncStatus.InstallingFirmware, firmwareName, null);
								}
								else
								{
									this.SyncStatusChanged(SyncStatus.Syncing, this.Localize(s.Step), null);
								}
								s.ExecuteStep();
								// Device errors arrive through SyncDevice_DeviceError while the
								// step runs, because ExecuteStep returns nothing. Any queued error
								// ends the run.
								if (!this._syncErrors.IsEmpty)
								{
									StringBuilder stringBuilder = new StringBuilder();
									while (!this._syncErrors.IsEmpty)
									{
										Exception ex;
										if (this._syncErrors.TryDequeue(out ex))
										{
											stringBuilder.AppendLine(ex.ToString());
										}
										// Called even when TryDequeue fails; _submitErrorReport
										// ignores a null exception.
										this._submitErrorReport(ex, false);
									}
									SyncManager._log.Error("Syncing terminating due to errors: " + stringBuilder.ToString());
									failed = true;
									break;
								}
							}
						}
					}
					// Passing the bricked flag keeps GetProductType from reading settings on a
					// possibly corrupt HW25.
					ProductType productType = this.GetProductType(this._deviceVersionInfo, this._devicePossiblyBricked);
					try
					{
						if (!failed && productType != ProductType.OneX)
						{
							this.SyncStatusChanged(SyncStatus.Restarting, "Rebooting inReach", null);
							SyncManager._log.Debug("Attempting to restart after sync steps complete.");
							this._syncDevice.Restart();
							SyncManager._log.Debug("Done with post sync steps reboot.");
						}
					}
					catch (Exception restartEx)
					{
						// A failed restart counts as a failed run: no Complete status is sent, and
						// the generic error below is raised.
						failed = true;
						SyncManager._log.Error("Error restarting after sync steps complete", restartEx);
					}
					if (!failed)
					{
						if (productType == ProductType.OneX)
						{
							this.SubmitReport();
							this.SyncStatusChanged(SyncStatus.Complete, null, null);
						}
						else
						{
							// A successful run that installed firmware clears the steps and
							// schedules a fresh check, so the data steps are worked out against
							// the new firmware. This return skips SendEventLog and the Complete
							// status; the follow-up run reports them. The finally block still
							// flushes queued errors, and schedules the check once the sync lock
							// is released, since a check that finds it held is dropped.
							if (this._syncSteps.Any((SyncTaskStep x) => x.Step == SyncStep.Firmware))
							{
								SyncManager._log.Info("Succesful sync with steps that included firmware; going to re-check sync data now (and possibly resync)");
								this.SyncSteps.Clear();
								recheck = true;
								return;
							}
							if (!this._syncSteps.Any((SyncTaskStep x) => x.Step == SyncStep.Firmware))
							{
								this.SubmitReport();
								this.SyncStatusChanged(SyncStatus.Complete, null, null);
							}
						}
					}
					if (productType != ProductType.OneX)
					{
						// Runs for non-OneX devices even when the run failed.
						this.SendEventLog();
					}
					this.SyncSteps.Clear();
					if (failed && this.SyncError != null)
					{
						// The specific exceptions were already reported above; subscribers get a
						// generic read failure.
						this.SyncError(new Exception(RESOURCES_SYNCAPP.SYNCAPP_FAILED_TO_READ_DEVICE));
					}
				}
			}
			catch (Exception error)
			{
				this._submitErrorReport(error, true);
				if (this.SyncError != null)
				{
					this.SyncError(error);
				}
			}
			finally
			{
				this.SendErrors();
				if (recheck)
				{
					this.CheckRunner.ScheduleRun();
				}
			}
		}

		internal void ResetSyncInfo()
		{
			this._syncInfo = null;
		}

		/// <summary>
		/// Steps without a case, such as FirmwareServerUpdate, are shown by their enum name.
		/// </summary>
		private string Localize(SyncStep step)
		{
			string result;
			switch (step)
			{
			case SyncStep.Firmware:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_FIRWARE;
				break;
			case SyncStep.RemoveSyncData:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_REMOVESYNCDATA;
				break;
			case SyncStep.TimeStamp:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_TIMESTAMP;
				break;
			case SyncStep.Contacts:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_CONTACTS;
				break;
			case SyncStep.Presets:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_PRESETS;
				break;
			case SyncStep.QuickTexts:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_QUICKTEXTS;
				break;
			case SyncStep.Settings:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_SETTINGS;
				break;
			case SyncStep.Waypoints:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_WAYPOINTS;
				break;
			case SyncStep.Routes:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_ROUTES;
				break;
			case SyncStep.Tracks:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_TRACKS;
				break;
			case SyncStep.DeviceCommands:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_DEVICECOMMANDS;
				break;
			case SyncStep.Maps:
				result = RESOURCES_SYNCAPP.SYNCAPP_SYNC_STEP_MAPS;
				break;
			default:
				result = step.ToString();
				break;
			}
			return result;
		}

		/// <summary>
		/// Each queued error gets one submission attempt, without retry.
		/// </summary>
		private void SendErrors()
		{
			while (!this._syncErrors.IsEmpty)
			{
				Exception ex;
				if (this._syncErrors.TryDequeue(out ex))
				{
					this._submitErrorReport(ex, false);
				}
			}
		}

		/// <summary>
		/// Without an IMEI, the IMEI app setting is used when present. The account server returns
		/// the sync service address and the provisioning state.
		/// </summary>
		private SyncInfo getSyncInfo(long? imei)
		{
			if (!imei.HasValue && this.getConfigKey("IMEI") != null)
			{
				imei = long.Parse(this.getConfigKey("IMEI"));
			}
			SyncWeb syncWeb = new SyncWeb(this.AccountApiUrl);
			SyncManager._log.Info("Getting sync url with IMEI " + imei + "...");
			return syncWeb.GetSyncInfo(imei);
		}

		public ApplicationInfo GetLatestSyncAppVersionInfo()
		{
			string platformName = this.GetPlatformName();
			SyncWeb syncWeb = new SyncWeb(this.AccountApiUrl);
			return syncWeb.GetLatestSyncAppVersionInfo(SyncManager._appName, platformName);
		}

		/// <summary>
		/// Only Windows and OSX are mapped. Any other platform throws ArgumentException, which
		/// CheckForAppUpdate logs.
		/// </summary>
		private string GetPlatformName()
		{
			string result;
			if (this._platform == Platform.WINDOWS)
			{
				result = "Windows";
			}
			else
			{
				if (this._platform != Platform.OSX)
				{
					throw new ArgumentException("Unsupported operation system.");
				}
				result = "Mac";
			}
			return result;
		}

		private string GetOSVersion()
		{
			return this._osVersion;
		}

		/// <summary>
		/// Requires _syncInfo and _imei to be loaded, which CheckAllSyncDataImpl does first. Asks
		/// the server for firmware for this IMEI and the current version. If one is offered, it
		/// queues an install step, raises UpdateAvailable and returns true.
		/// </summary>
		public bool CheckForFirmwareUpdate()
		{
			SyncRestClient.SyncRestClient syncRestClient;
			if (this.GetProductType(this._deviceVersionInfo, null) == ProductType.OneX)
			{
				// OneX requests carry the user's credentials and call CheckDeviceOwned first;
				// other products query without credentials.
				syncRestClient = new SyncRestClient.SyncRestClient(this._syncInfo.SyncURL, this._username, this._password);
				syncRestClient.CheckDeviceOwned(this._imei.Value);
			}
			else
			{
				syncRestClient = new SyncRestClient.SyncRestClient(this._syncInfo.SyncURL, null, null);
			}
			DeviceVersionInfo deviceVersionInfo = this.ParseHardwareVersion();
			FirmewareResponseModel firmwareByIMEI = syncRestClient.GetFirmwareByIMEI(this._imei.Value, deviceVersionInfo.Major, deviceVersionInfo.Minor, deviceVersionInfo.Revision, deviceVersionInfo.HardwareMinor);
			bool result;
			if (firmwareByIMEI != null)
			{
				SyncManager._log.Info("Firmware update exists: " + firmwareByIMEI.VersionMajor + "." + firmwareByIMEI.VersionMinor + "." + firmwareByIMEI.VersionRev);
				// A same-version offer is skipped on non-OneX products unless forcing is on. For
				// example, device 2.5.10 offered 2.5.10 returns false. Forcing is turned off after
				// one use, so a second check in the same session skips it. OneX devices always
				// take the offer.
				if (firmwareByIMEI.VersionMajor == deviceVersionInfo.Major && firmwareByIMEI.VersionMinor == deviceVersionInfo.Minor && firmwareByIMEI.VersionRev == deviceVersionInfo.Revision)
				{
					if (!this._forceFirmwareUpdate && this.GetProductType(this._deviceVersionInfo, null) != ProductType.OneX)
					{
						SyncManager._log.Info("Firmware update is same version and same-version install is not enabled, skipping firmware.");
						return false;
					}
					if (this._forceFirmwareUpdate)
					{
						this._forceFirmwareUpdate = false;
					}
				}
				this.addFirmwareInstallStep(firmwareByIMEI);
				if (this.SyncStatusChanged != null)
				{
					this.SyncStatusChanged(SyncStatus.UpdateAvailable, null, firmwareByIMEI);
				}
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Splits firmwareVer into major, minor and revision, and takes the hardware minor from
		/// "Rev N" in the product name. For example, "2.5.10" with "... Rev 3" gives 2, 5, 10 and
		/// 3. firmwareVer needs at least three integer parts, or the parse throws. With no firmware
		/// version, the chosen color's enum value becomes the hardware minor and the other fields
		/// stay 0.
		/// </summary>
		private DeviceVersionInfo ParseHardwareVersion()
		{
			int major = 0;
			int minor = 0;
			int revision = 0;
			int hardwareMinor = 0;
			DeviceVersionInfo result;
			if (this._deviceVersionInfo == null)
			{
				result = new DeviceVersionInfo();
			}
			else
			{
				if (!string.IsNullOrEmpty(this._deviceVersionInfo.firmwareVer))
				{
					int[] parts = (from s in this._deviceVersionInfo.firmwareVer.Split(".".ToCharArray())
					select int.Parse(s)).ToArray();
					major = parts[0];
					minor = parts[1];
					revision = parts[2];
					Match match = Regex.Match(this._deviceVersionInfo.productName, "(?:Rev )(\\d+)");
					if (match != null && match.Groups.Count > 1)
					{
						int.TryParse(match.Groups[1].Value, out hardwareMinor);
					}
				}
				else if (this._deviceType != DeviceColor.None)
				{
					hardwareMinor = (int)this._deviceType;
				}
				result = new DeviceVersionInfo
				{
					Major = major,
					Minor = minor,
					Revision = revision,
					HardwareMinor = hardwareMinor
				};
			}
			return result;
		}

		/// <summary>
		/// Recovery path that runs synchronously on the caller's thread. Without device info it
		/// asks for the latest firmware; otherwise it looks firmware up by IMEI and version. It
		/// queues the install, adds data steps for provisioned devices without a status event, and
		/// runs everything. True means firmware was found and a run was attempted; step failures
		/// arrive through SyncError, not the return value.
		/// </summary>
		public bool GetAndInstallFirmwareForBrickedDevice()
		{
			bool result;
			try
			{
				this.GetSyncInfoIfNeeded();
				SyncRestClient.SyncRestClient syncRestClient = new SyncRestClient.SyncRestClient(this._syncInfo.SyncURL, null, null);
				FirmewareResponseModel firmwareResponseModel = null;
				if (this._deviceVersionInfo == null)
				{
					firmwareResponseModel = syncRestClient.GetLatestNoDeviceInfo();
				}
				else
				{
					DeviceVersionInfo deviceVersionInfo = this.ParseHardwareVersion();
					firmwareResponseModel = syncRestClient.GetFirmwareByIMEI(this._imei.Value, deviceVersionInfo.Major, deviceVersionInfo.Minor, deviceVersionInfo.Revision, deviceVersionInfo.HardwareMinor);
				}
				if (firmwareResponseModel != null)
				{
					this.addFirmwareInstallStep(firmwareResponseModel);
					if (this._syncInfo.Provisioned)
					{
						this.getSyncData(false);
					}
					this.ExecuteAllSteps();
					result = true;
				}
				else
				{
					result = false;
				}
			}
			catch (Exception ex)
			{
				this.SyncError(ex);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Reports the version on the device, parsed when the step runs, with no firmware revision
		/// id. A missing IMEI is sent as 0.
		/// </summary>
		private void addFirmwareServerUpdateStep(SyncRestClient.SyncRestClient rest)
		{
			this._syncSteps.Add(new SyncTaskStep
			{
				Step = SyncStep.FirmwareServerUpdate,
				RequiresAssignedDevice = false,
				ExecuteStep = delegate
				{
					DeviceVersionInfo deviceVersionInfo = this.ParseHardwareVersion();
					rest.MarkFirmwareUpdated(this._imei.GetValueOrDefault(), deviceVersionInfo.Major, deviceVersionInfo.Minor, deviceVersionInfo.Revision, null);
				}
			});
		}

		/// <summary>
		/// Queues a Firmware step that carries the model, which ExecuteAllSteps uses for the status
		/// text. The sync lock keeps the list from changing while another thread runs it.
		/// </summary>
		private void addFirmwareInstallStep(FirmewareResponseModel firmware)
		{
			if (firmware != null)
			{
				lock (this._syncingLock)
				{
					this._syncSteps.Add(new SyncTaskStep
					{
						Step = SyncStep.Firmware,
						Data = firmware,
						ExecuteStep = delegate
						{
							SyncManager._log.Info("Installing firmware: " + firmware);
							bool installed = false;
							string previousRev = "";
							ProductType productType = this.GetProductType(this._deviceVersionInfo, this._devicePossiblyBricked);
							// On a readable non-OneX device, the revision in setting 424 is saved
							// and the new revision written before installing, so the old value can
							// be restored if the install fails.
							if (this._deviceVersionInfo != null && !this._devicePossiblyBricked && productType != ProductType.OneX)
							{
								previousRev = this.currentFirmwareRevInSettings();
								this.DisableNewAmIAlive(firmware.VersionRev.ToString());
							}
							MsgCodes.AppMode appMode = this._devMgr.GetAppMode();
							// The second InstallFirmware argument is true when there is no device
							// info, when a bricked device is not in BlueLoader mode, or when the
							// product is OneX; otherwise it is false.
							if (this._deviceVersionInfo == null || (this._devicePossiblyBricked && appMode != MsgCodes.AppMode.BlueLoader) || productType == ProductType.OneX)
							{
								installed = this._syncDevice.InstallFirmware(firmware, true);
								if (productType == ProductType.OneX)
								{
									// After a OneX install the connection flag is cleared, so
									// Connected reads false until a new Connected event.
									this.Connected = false;
								}
							}
							else
							{
								installed = this._syncDevice.InstallFirmware(firmware, false);
							}
							SyncManager._log.Info("Firmware update successful: " + installed);
							if (!installed)
							{
								// Restores the saved revision only when one was read before the
								// install.
								if (this._deviceVersionInfo != null && !string.IsNullOrEmpty(previousRev) && productType != ProductType.OneX)
								{
									this.DisableNewAmIAlive(previousRev);
								}
							}
							else
							{
								if (this._syncInfo == null)
								{
									SyncManager._log.Warn("SyncInfo is missing and shouldn't be, retrieving sync info");
									this.GetSyncInfoIfNeeded();
								}
								// Success is posted, with the new version and revision id, only
								// for provisioned devices. A failed post is logged, and the run
								// continues.
								if (this._syncInfo.Provisioned)
								{
									try
									{
										new SyncRestClient.SyncRestClient(this._syncInfo.SyncURL, this._username, this._password).MarkFirmwareUpdated(this._imei.GetValueOrDefault(), firmware.VersionMajor, firmware.VersionMinor, firmware.VersionRev, firmware.FirmwareRevId);
									}
									catch (Exception ex)
									{
										SyncManager._log.Warn("Firmware post unsuccessful, continuing.", ex);
									}
								}
							}
						}
					});
				}
			}
		}

		/// <summary>
		/// Classifies the device by productName. Branch order matters: the case-sensitive SE and HW
		/// checks come before the uppercase 3A and Mini checks, and no match leaves Unknown. Every
		/// call with non-null info raises ProductChanged with the result.
		/// </summary>
		public ProductType GetProductType(DeviceVersion dVersion, bool? potentiallyCorrupted = null)
		{
			ProductType productType = ProductType.Unknown;
			if (dVersion != null)
			{
				string upperProductName = (dVersion.productName ?? string.Empty).ToUpper();
				// A null product name also counts as OneX.
				if (dVersion.productName == "D1" || dVersion.productName == "inReach Bluetooth" || dVersion.productName == null)
				{
					productType = ProductType.OneX;
				}
				else if (dVersion.productName.Contains("inReach SE") || dVersion.productName.Contains("inReach HW20"))
				{
					productType = ProductType.SE;
				}
				else if (dVersion.productName.Contains("inReach HW25"))
				{
					// HW25 is resolved by device setting 760 unless the caller says the device may
					// be corrupt. "1" gives SE, "2" gives Explorer, any other value gives Unknown,
					// and an unread setting gives Explorer.
					DeviceSettings.DeviceSetting deviceSetting = null;
					if (!potentiallyCorrupted.HasValue || !potentiallyCorrupted.Value)
					{
						deviceSetting = this.SettingsManager.GetSetting(760);
					}
					if (deviceSetting != null)
					{
						if (deviceSetting.CurrentValue == "1")
						{
							productType = ProductType.SE;
						}
						else if (deviceSetting.CurrentValue == "2")
						{
							productType = ProductType.Explorer;
						}
					}
					else
					{
						productType = ProductType.Explorer;
					}
				}
				else if (upperProductName.Contains("INREACH 3A"))
				{
					// For example, "inReach 3A Ex" uppercases to contain EX and gives Explorer3;
					// without EX the result is SE3.
					if (upperProductName.Contains("EX"))
					{
						productType = ProductType.Explorer3;
					}
					else
					{
						productType = ProductType.SE3;
					}
				}
				else if (upperProductName.Contains("MINI"))
				{
					productType = ProductType.Mini;
				}
				this.SyncStatusChanged(SyncStatus.ProductChanged, productType.ToString(), null);
			}
			return productType;
		}

		/// <summary>
		/// Uses the first file appender on the root logger. With none, the path is empty and no log
		/// is attached to reports.
		/// </summary>
		private string _findLogFile()
		{
			FileAppender fileAppender = ((Hierarchy)LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().FirstOrDefault();
			string result;
			if (fileAppender == null)
			{
				result = string.Empty;
			}
			else
			{
				result = fileAppender.File;
			}
			return result;
		}

		private string _getLogFile()
		{
			string logFilePath = this._findLogFile();
			string result = string.Empty;
			if (!string.IsNullOrWhiteSpace(logFilePath))
			{
				// FileShare.ReadWrite lets the file be read while log4net still holds it open for
				// writing.
				using (FileStream fileStream = File.Open(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					using (StreamReader streamReader = new StreamReader(fileStream))
					{
						result = streamReader.ReadToEnd();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// A null exception is ignored. With retry true, a failed submission is tried once more
		/// without retry. The final failure is only logged, so this method does not throw.
		/// </summary>
		private void _submitErrorReport(Exception ex, bool retry = true)
		{
			if (ex != null)
			{
				try
				{
					this._submitReport(ex);
				}
				catch (Exception submitEx)
				{
					if (retry)
					{
						SyncManager._log.Warn("Error submitting application error report. Retrying once...", submitEx);
						this._submitErrorReport(ex, false);
					}
					else
					{
						SyncManager._log.Warn("Failed to submit application error report.", ex);
					}
				}
			}
		}

		/// <summary>
		/// Sends a report without exception data; failures are only logged.
		/// </summary>
		public void SubmitReport()
		{
			try
			{
				this._submitReport(null);
			}
			catch (Exception ex)
			{
				SyncManager._log.Warn("Failed to submit application sync report.", ex);
			}
		}

		public void SendEventLog()
		{
			try
			{
				// Posts the device event log with the user's credentials. Any failure, including
				// reading the log from the device, is only logged.
				SyncRestClient.SyncRestClient syncRestClient = new SyncRestClient.SyncRestClient(this._syncInfo.SyncURL, this._username, this._password);
				syncRestClient.PostEventLog(this._syncDevice.GetEventLog(), this._imei);
			}
			catch (Exception ex)
			{
				SyncManager._log.Error("Failed to post event log.", ex);
			}
		}

		/// <summary>
		/// Builds the app report and sends it to the sync service named in _syncInfo. Exceptions
		/// reach the caller, and both callers catch them.
		/// </summary>
		private void _submitReport(Exception ex = null)
		{
			AppReportModel appReportModel = new AppReportModel
			{
				ApplicationName = SyncManager._appName,
				ApplicationVersion = this._appVersion,
				Platform = this._platform.ToString(),
				OSVersion = this.GetOSVersion(),
				IMEI = this._imei,
				IsErrorReport = (ex != null),
				EmailAddress = this._username,
				ContainsFirmwareInformation = (this._deviceVersionInfo != null)
			};
			if (ex != null)
			{
				appReportModel.ExceptionMessage = ex.Message;
				appReportModel.ExceptionStackTrace = ex.StackTrace;
				appReportModel.Logfile = this._getLogFile();
				// Keeps only the last 50,000 characters. For example, a 120,000-character log is
				// cut from index 70,000; shorter logs are sent whole.
				appReportModel.Logfile = appReportModel.Logfile.Substring((appReportModel.Logfile.Length > 50000) ? (appReportModel.Logfile.Length - 50000) : 0);
			}
			if (this._deviceVersionInfo != null)
			{
				int major = 0;
				int minor = 0;
				int revision = 0;
				// The firmware fields stay 0 and DeviceVersion stays unset when the device reports
				// no version.
				if (!string.IsNullOrEmpty(this._deviceVersionInfo.firmwareVer))
				{
					int[] parts = (from s in this._deviceVersionInfo.firmwareVer.Split(".".ToCharArray())
					select int.Parse(s)).ToArray();
					major = parts[0];
					minor = parts[1];
					revision = parts[2];
					appReportModel.DeviceVersion = this._deviceVersionInfo.firmwareVer;
				}
				appReportModel.FirmwareMajor = major;
				appReportModel.FirmwareMinor = minor;
				appReportModel.FirmwareRevision = revision;
			}
			SyncRestClient.SyncRestClient syncRestClient = new SyncRestClient.SyncRestClient(this._syncInfo.SyncURL, this._username, this._password);
			syncRestClient.SubmitAppReport(appReportModel);
		}

		/// <summary>
		/// Fetches the server's data for this IMEI and appends the steps that apply. After any
		/// firmware step the order is: activation reset, RemoveSyncData, FirmwareServerUpdate,
		/// contacts, presets, quick texts, settings, waypoints, tracks, routes, device commands,
		/// TimeStamp, maps. Any error other than an unassigned device turns AllowAutoContinue off
		/// and goes to SyncError.
		/// </summary>
		private void getSyncData(bool raiseEventIfSyncData = true)
		{
			this.GetSyncInfoIfNeeded();
			// Starts as SyncNeeded and becomes ReSync when the server says the device synced
			// before. It returns to SyncNeeded if waypoints, tracks or routes report pending
			// changes.
			SyncStatus syncStatus = SyncStatus.SyncNeeded;
			this.UnassignedDevice = false;
			if (!this._imei.HasValue && this.SyncError != null)
			{
				this.SyncError(new Exception("No IMEI has been read from the device!"));
			}
			else
			{
				long imei = this._imei.Value;
				try
				{
					SyncRestClient.SyncRestClient rest = new SyncRestClient.SyncRestClient(this._syncInfo.SyncURL, this._username, this._password);
					SyncManager._log.Info("Getting sync data under [" + this._username + "]");
					lock (this._syncingLock)
					{
						// Remembers where this call's steps begin, so RemoveSyncData can be
						// slotted in ahead of them later.
						int insertIndex = this._syncSteps.Count();
						if (!this._devicePossiblyBricked && this.SettingsManager.IsActivationPending())
						{
							SyncManager._log.Info("Detected activation is pending on device, adding WebAPI Factory Reset Step.");
							this._syncSteps.Add(new SyncTaskStep
							{
								Step = SyncStep.Settings,
								RequiresAssignedDevice = false,
								ExecuteStep = delegate
								{
									rest.FactoryReset(imei);
									this.SettingsManager.ClearActivationPending();
								}
							});
							// Moves the slot past the reset step so that data deletion follows it.
							insertIndex++;
						}
						if (!this._devicePossiblyBricked)
						{
							// The maps manager gets its preload scan and download tasks here,
							// ahead of the Maps step added at the end.
							this.MapsManager = new DeviceMaps(this._syncDevice, this.SyncStatusChanged, this.GetProductType(this._deviceVersionInfo, null), rest, this._platform);
							this.MapsManager.CreatePreloadScanTask(imei);
							this.MapsManager.CreateMapDownloadAndMoveTasks(imei);
						}
						if (!this._devicePossiblyBricked)
						{
							this.addFirmwareServerUpdateStep(rest);
						}
						DeviceSync deviceInfo = rest.GetDeviceSync(imei);
						if (deviceInfo != null && deviceInfo.Synced)
						{
							SyncManager._log.Debug("Device last synced @ " + deviceInfo.LastSynced + ". Syncing again.");
							syncStatus = SyncStatus.ReSync;
						}
						bool hasContacts = false;
						bool hasPresets = false;
						bool hasQuickTexts = false;
						// An unassigned-device ServerError abandons the rest of this block, so no
						// settings, waypoint, track or route steps are created. Contacts, presets
						// or quick texts already queued stay in the list.
						try
						{
							ContactsResponseModel contacts = rest.GetContacts(imei);
							if (contacts != null)
							{
								hasContacts = true;
							}
							if (contacts != null)
							{
								this._syncSteps.Add(new SyncTaskStep
								{
									Step = SyncStep.Contacts,
									RequiresAssignedDevice = true,
									ExecuteStep = delegate
									{
										if (this._syncDevice.SyncContacts(contacts))
										{
											rest.MarkDeviceContactsSynced(imei);
										}
									}
								});
							}
							PresetsResponseModel presets = rest.GetPresets(imei);
							if (presets != null)
							{
								hasPresets = true;
							}
							if (presets != null)
							{
								this._syncSteps.Add(new SyncTaskStep
								{
									RequiresAssignedDevice = true,
									Step = SyncStep.Presets,
									ExecuteStep = delegate
									{
										// The server's presets high-water time is read when the
										// step runs; a missing entry passes null.
										DateTime? lastModified = deviceInfo?.SyncData?.FirstOrDefault((DataTypeSyncHighwater x) => x.DataType == DataTypeEnum.Presets)?.LastModified;
										this._syncDevice.SyncPresets(presets, lastModified);
									}
								});
							}
							QuickTextsResponseModel quickTexts = rest.GetQuickTexts(imei);
							if (quickTexts != null)
							{
								hasQuickTexts = true;
							}
							if (quickTexts != null)
							{
								this._syncSteps.Add(new SyncTaskStep
								{
									RequiresAssignedDevice = true,
									Step = SyncStep.QuickTexts,
									ExecuteStep = delegate
									{
										DateTime? lastModified = deviceInfo?.SyncData?.FirstOrDefault((DataTypeSyncHighwater x) => x.DataType == DataTypeEnum.QuickTexts)?.LastModified;
										if (this._syncDevice.SyncQuickTexts(quickTexts, lastModified))
										{
											rest.MarkDeviceQuickTextsSynced(imei);
										}
									}
								});
							}
							this.CreateSettingsSyncStep(rest, imei);
							if (this.CreateWaypointSyncStep(rest, imei).NeedsSync())
							{
								syncStatus = SyncStatus.SyncNeeded;
							}
							DeviceTracks deviceTracks = this.CreateTracksSyncStep(rest, imei);
							if (deviceTracks.NeedsSync())
							{
								syncStatus = SyncStatus.SyncNeeded;
							}
							if (this.CreateRoutesSyncStep(rest, deviceTracks, imei).NeedsSync())
							{
								syncStatus = SyncStatus.SyncNeeded;
							}
						}
						catch (ServerError serverError)
						{
							// Other server errors go on to the outer catch, which turns
							// auto-continue off.
							if (((SyncErrorModel)serverError.Error).Code == SyncErrorCode.UnassignedDeviceError)
							{
								this.UnassignedDevice = true;
							}
							else
							{
								throw;
							}
						}
						int? currTrackingInterval = null;
						if (!this._devicePossiblyBricked)
						{
							// The device's tracking interval goes with the command request. It is
							// skipped for a possibly bricked device, which sends null.
							currTrackingInterval = this._syncDevice.GetCurrentTrackingInterval();
						}
						DeviceCommandsResponseModel cmds = rest.GetDeviceCommands(imei, currTrackingInterval);
						if (cmds != null && cmds.DeviceCommands != null && cmds.DeviceCommands.Count() > 0)
						{
							this._syncSteps.Add(new SyncTaskStep
							{
								Step = SyncStep.DeviceCommands,
								ExecuteStep = delegate
								{
									this._syncDevice.ExecuteDeviceCommands(cmds);
									rest.AcknowledgeDeviceCommands(imei, cmds);
								}
							});
						}
						// An unassigned device with firmware or commands pending triggers an
						// ownership check with the server.
						if (this.UnassignedDevice && (this._syncSteps.Any((SyncTaskStep x) => x.Step == SyncStep.Firmware) || (cmds != null && cmds.DeviceCommands != null && cmds.DeviceCommands.Count() > 0)))
						{
							rest.CheckDeviceOwned(imei);
						}
						// The table deletion and the time stamp bracket the data steps only when
						// contacts, presets or quick texts were fetched.
						if (hasContacts || hasPresets || hasQuickTexts)
						{
							this._syncSteps.Insert(insertIndex, new SyncTaskStep
							{
								Step = SyncStep.RemoveSyncData,
								ExecuteStep = delegate
								{
									this._syncDevice.DeleteSyncDataTable();
								}
							});
							this._syncSteps.Insert(this.SyncSteps.Count, new SyncTaskStep
							{
								Step = SyncStep.TimeStamp,
								ExecuteStep = delegate
								{
									this._syncDevice.WriteTimeStamp();
								}
							});
						}
						if (!this._devicePossiblyBricked)
						{
							this.CreateMapsSyncStep(imei);
						}
					}
					// Suppressed when called from the bricked-device recovery path.
					if (raiseEventIfSyncData && this.SyncStatusChanged != null)
					{
						this.SyncStatusChanged(syncStatus, null, null);
					}
				}
				catch (Exception ex)
				{
					this.AllowAutoContinue = false;
					if (this.SyncError != null)
					{
						this.SyncError(ex);
					}
				}
			}
		}

		/// <summary>
		/// Writes the given revision into device setting 424 through the settings manager.
		/// </summary>
		public void DisableNewAmIAlive(string firmwareRev)
		{
			SettingsModel settingsModel = new SettingsModel();
			settingsModel.Settings = new Dictionary<string, string>
			{

				{
					"424",
					firmwareRev
				}
			};
			this.SettingsManager.SyncSettings(settingsModel);
		}

		/// <summary>
		/// Returns the current value of setting 424, or an empty string when the device has no such
		/// setting.
		/// </summary>
		public string currentFirmwareRevInSettings()
		{
			DeviceSettings.DeviceSetting setting = this.SettingsManager.GetSetting(424);
			string result;
			if (setting == null)
			{
				result = "";
			}
			else
			{
				result = setting.CurrentValue;
			}
			return result;
		}

		/// <summary>
		/// A settings step is added only when the server returns at least one setting. The device
		/// is marked synced on the server only if the settings manager recorded no exception.
		/// </summary>
		private void CreateSettingsSyncStep(SyncRestClient.SyncRestClient rest, long imei)
		{
			SettingsModel settings = rest.GetSettings(imei);
			if (settings != null && settings.Settings != null && settings.Settings.Count > 0)
			{
				this._syncSteps.Add(new SyncTaskStep
				{
					Step = SyncStep.Settings,
					ExecuteStep = delegate
					{
						SettingsManager.SyncSettings(settings);
						if (SettingsManager.LastException == null)
						{
							rest.MarkDeviceSettingsSynced(imei);
						}
					}
				});
			}
		}

		/// <summary>
		/// Passes the server's newest track point time to DeviceTracks and adds an upload step when
		/// the device supports tracks. The object is returned either way, because routes are built
		/// from it. A missing endpoint gives a DeviceTracks without that time, and no step.
		/// </summary>
		private DeviceTracks CreateTracksSyncStep(SyncRestClient.SyncRestClient rest, long imei)
		{
			DeviceTracks result;
			try
			{
				DateTimeOffset newestTrackPointTime = rest.GetNewestTrackPointTime(imei);
				DeviceTracks deviceTracks = new DeviceTracks(this._syncDevice, newestTrackPointTime);
				if (!deviceTracks.AreSupported())
				{
					result = deviceTracks;
				}
				else
				{
					this._syncSteps.Add(new SyncTaskStep
					{
						RequiresAssignedDevice = true,
						Step = SyncStep.Tracks,
						ExecuteStep = delegate
						{
							this.SyncTracks(rest, deviceTracks, imei);
						}
					});
					result = deviceTracks;
				}
			}
			catch (RestHttpClient.ResourceNotFoundException ex)
			{
				SyncManager._log.Debug(string.Format("Web API {0} was not found.", ex.Uri), ex);
				result = new DeviceTracks(this._syncDevice);
			}
			return result;
		}

		private void SyncTracks(SyncRestClient.SyncRestClient rest, DeviceTracks deviceTracks, long imei)
		{
			try
			{
				// Nothing is sent when there are no high-detail track blocks; the TrackBlocks
				// table version goes with the blocks.
				List<string> highDetailTracksToSync = deviceTracks.HighDetailTracksToSync;
				if (highDetailTracksToSync.Count != 0)
				{
					Tracks tracks = new Tracks();
					tracks.imei = imei;
					tracks.tableVersion = (int)this._syncDevice.GetTable(TableNames.TrackBlocks).Version;
					tracks.trackBlocks = highDetailTracksToSync.ToArray();
					rest.InsertTracks(tracks);
				}
			}
			catch (RestHttpClient.ResourceNotFoundException ex)
			{
				SyncManager._log.Debug(string.Format("Web API {0} was not found.", ex.Uri), ex);
			}
		}

		/// <summary>
		/// Routes are built from the tracks object. A step is added only when routes are supported,
		/// and the object is returned for its NeedsSync check.
		/// </summary>
		private DeviceRoutes CreateRoutesSyncStep(SyncRestClient.SyncRestClient rest, DeviceTracks deviceTracks, long imei)
		{
			DeviceRoutes deviceRoutes = new DeviceRoutes(deviceTracks);
			DeviceRoutes result;
			if (!deviceRoutes.AreSupported())
			{
				result = deviceRoutes;
			}
			else
			{
				this._syncSteps.Add(new SyncTaskStep
				{
					RequiresAssignedDevice = true,
					Step = SyncStep.Routes,
					ExecuteStep = delegate
					{
						this.SyncRoutes(rest, deviceRoutes, imei);
					}
				});
				result = deviceRoutes;
			}
			return result;
		}

		/// <summary>
		/// Only Explorer3 devices get a Maps step. SkipMaps set to true in app settings removes it,
		/// while a missing or unparsable value keeps it.
		/// </summary>
		private void CreateMapsSyncStep(long imei)
		{
			if (this.GetProductType(this._deviceVersionInfo, null) == ProductType.Explorer3)
			{
				bool skipMaps = false;
				if (bool.TryParse(ConfigurationManager.AppSettings["SkipMaps"], out skipMaps) && skipMaps)
				{
					return;
				}
				this._syncSteps.Add(new SyncTaskStep
				{
					RequiresAssignedDevice = false,
					Step = SyncStep.Maps,
					ExecuteStep = delegate
					{
						bool leaveMassStorage = false;
						try
						{
							// The removal handler is attached only for the copy and is detached in
							// finally, even on failure.
							this._syncDevice.DeviceChanged += new DeviceStatusChange(this.MapsManager.DeviceRemovedEvent);
							this.MapsManager.DeviceManager = this._devMgr;
							this.MapsManager.SyncMaps(imei, out leaveMassStorage);
						}
						catch (Exception)
						{
							// A user cancel is swallowed so the remaining steps run. Other errors
							// turn mass storage mode off and propagate to ExecuteAllSteps.
							if (!this.UserCancelledMapSync)
							{
								this._devMgr.MassStorageMode = false;
								throw;
							}
						}
						finally
						{
							this._syncDevice.DeviceChanged -= new DeviceStatusChange(this.MapsManager.DeviceRemovedEvent);
						}
						// When SyncMaps sets the flag, mass storage mode is switched off after the
						// copy.
						if (leaveMassStorage)
						{
							this._devMgr.MassStorageMode = false;
						}
					}
				});
			}
		}

		private void SyncRoutes(SyncRestClient.SyncRestClient rest, DeviceRoutes routes, long imei)
		{
			try
			{
				// Sends the device's routes with the TrackBlocks table version and writes the
				// server's returned routes back to the device. A missing endpoint is only logged,
				// and the step completes.
				Route[] updatedRoutes = rest.UpdateRoutes(imei, (int)this._syncDevice.GetTable(TableNames.TrackBlocks).Version, routes.Routes.ToArray());
				routes.Write(updatedRoutes);
			}
			catch (RestHttpClient.ResourceNotFoundException ex)
			{
				SyncManager._log.Debug(string.Format("Web API {0} was not found.", ex.Uri), ex);
			}
		}

		private DeviceWaypoints CreateWaypointSyncStep(SyncRestClient.SyncRestClient rest, long imei)
		{
			DeviceWaypoints deviceWaypoints = new DeviceWaypoints(this._syncDevice);
			DeviceWaypoints result;
			if (!deviceWaypoints.AreSupported())
			{
				result = deviceWaypoints;
			}
			else
			{
				this._syncSteps.Add(new SyncTaskStep
				{
					RequiresAssignedDevice = true,
					Step = SyncStep.Waypoints,
					ExecuteStep = delegate
					{
						this.SyncWaypoints(rest, deviceWaypoints, imei);
					}
				});
				result = deviceWaypoints;
			}
			return result;
		}

		private void SyncWaypoints(SyncRestClient.SyncRestClient rest, DeviceWaypoints deviceWaypoints, long imei)
		{
			try
			{
				// The device's waypoints go to the server, and its returned list is written back
				// to the device. A missing endpoint is only logged.
				Waypoint[] updatedWaypoints = rest.UpdateWaypoints(imei, deviceWaypoints.Waypoints);
				deviceWaypoints.WriteWaypoints(updatedWaypoints);
			}
			catch (RestHttpClient.ResourceNotFoundException ex)
			{
				SyncManager._log.Debug(string.Format("Web API {0} was not found.", ex.Uri), ex);
			}
		}

		/// <summary>
		/// Returns null when the key is absent from app settings.
		/// </summary>
		private string getConfigKey(string key)
		{
			return ConfigurationManager.AppSettings[key];
		}

		/// <summary>
		/// Stops the runner first, waiting for any check in progress. Then it cancels map tasks and
		/// tears down the device under the sync lock. A second call finds the runner already
		/// stopped and the other fields cleared.
		/// </summary>
		public void Dispose()
		{
			if (this._checkDataRunner != null)
			{
				this._checkDataRunner.Dispose();
			}
			if (this.MapsManager != null)
			{
				this.MapsManager.CancelTasks(false);
				this.MapsManager = null;
			}
			this.DisposeDeviceAndManager();
		}

		public void SkipMaps()
		{
			// Passes true to CancelTasks, where Dispose passes false. The Maps step swallows its
			// error when UserCancelledMapSync then reads true.
			this.MapsManager.CancelTasks(true);
		}

		public bool UserCancelledMapSync
		{
			get
			{
				return this.MapsManager != null && this.MapsManager.UserCancelledMapSync;
			}
		}

		/// <summary>
		/// Reads back lowercased, and a blank value reads as empty, so AccountApiUrl compares
		/// lowercase names. The setter stores the raw value, logs the resolved URL and raises
		/// EnvironmentChanged with that raw value as the sender.
		/// </summary>
		public string Environment
		{
			get
			{
				string result;
				if (string.IsNullOrWhiteSpace(this._environment))
				{
					result = string.Empty;
				}
				else
				{
					result = this._environment.ToLower();
				}
				return result;
			}
			set
			{
				this._environment = value;
				SyncManager._log.Info("Environment: " + this.Environment + ", url: " + this.AccountApiUrl);
				if (this.EnvironmentChanged != null)
				{
					this.EnvironmentChanged(this._environment, new EventArgs());
				}
			}
		}

		/// <summary>
		/// Used by the IMEI handler and ExecuteAllSteps to queue checks on the background task.
		/// </summary>
		internal SyncManager.CheckDataRunner CheckRunner
		{
			get
			{
				return this._checkDataRunner;
			}
		}
	}
}
