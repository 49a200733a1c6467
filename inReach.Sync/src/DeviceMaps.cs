/*
 * Synchronizes map packages between a web service, a local cache folder and an Explorer3 device
 * mounted as a USB mass storage drive. The download task and the preload scan task must be created
 * before SyncMaps, which returns early when neither exists. SyncMaps switches the device to mass
 * storage, finds the new drive, restores base files from an embedded zip, runs the download task,
 * then runs the preload task, and finally ejects the drive. Each package's files are downloaded
 * into the cache, at most two packages at a time. A continuation then copies them into a temporary
 * folder on the device and renames that folder to its final path. The scan, delete, move, folder
 * and base file steps all wait on one semaphore that opens only once the drive is found, and
 * progress flows through a shared tracker to the status callback.
 */
using static Common.Devices.Sync.inReachSE;
using AldeFen.Common.Devices.Usb;
using AldeFen.Common.Devices.Usb.Factory;
using AldeFen.Common.Devices.Usb.Interfaces;
using ICSharpCode.SharpZipLib.Zip;
using inReach.Sync.Resources;
using inReach.Sync.Tasks;
using log4net;
using SyncRestClient;
using SyncRestClient.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace inReach.Sync
{
	/// <summary>
	/// An instance holds the state for one device. Its task lists, flags and progress tracker are
	/// shared between the calling thread and the pool threads that run downloads and moves.
	/// </summary>
	internal class DeviceMaps
	{
		private ILog _log = log4net.LogManager.GetLogger(typeof(DeviceMaps));
		private Task MapDownloadAndCopyTask;
		private Task PreloadScanTask;

		private CancellationTokenSource SyncMapsCancellationTokenSource;
		private bool _userCancelledMapSync;

		/// <summary>
		/// Download tasks are created unstarted, one per package, and DownloadAndMoveFiles starts
		/// them. pkgMoveTasks holds each package's move continuation plus the delete tasks, and
		/// SyncMaps waits on it after each phase.
		/// </summary>
		private List<Task<Dictionary<string, bool>>> pkgDownloadTasks = new List<Task<Dictionary<string, bool>>>();
		private List<Task<bool>> pkgMoveTasks = new List<Task<bool>>();
		/// <summary>
		/// Local cache root under the user's local application data folder. Downloads are stored
		/// below it in the same maps/download layout used on the device, and the base file zip is
		/// written and extracted here too.
		/// </summary>
		private readonly string _cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CacheDirName);
		/// <summary>
		/// Root of the drive that holds the cache; DownloadAndMoveFiles checks its free space.
		/// </summary>
		private readonly string _cacheRootDrive = Path.GetPathRoot (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData));
		private const string CacheDirName = "SyncDesk";
		/// <summary>
		/// Set when a folder under a hunt map type is deleted from the device. It is read after
		/// eject to decide whether a settings row is written.
		/// </summary>
		private bool _huntMapsDeleted;
		/// <summary>
		/// Size of the copy buffer, and the MB divisor in GetHumanizedFileSize.
		/// </summary>
		private const long BYTES_TO_MB = 1 * 1024 * 1024;
		private const long BYTES_TO_GB = 1 * 1024 * 1024 * 1024;
		private DriveInfo _deviceDriveToUse = null;
		/// <summary>
		/// Paths relative to the device drive root: Dorleren/maps, with download and preload below
		/// it. They are joined to the drive name only after the drive has been found.
		/// </summary>
		private readonly string _deviceBaseMapsPath;
		private readonly string _deviceDownloadMapsPath;
		private readonly string _devicePreloadMapsPath;

		/// <summary>
		/// Map types treated as hunt maps. Both checks count a type as hunt when one of these
		/// strings contains it, so a bare substring such as vectors also matches.
		/// </summary>
		private static string[] _earthmateHuntTypes = new[] { "ir_plss_vectors", "ir_hunting_vectors", "ir_parcel_vectors" };

		private IDeviceManager _deviceManager;
		private Platform _platform;
		/// <summary>
		/// Volatile because copy, move and delete code on pool threads sets it, while SyncMaps
		/// reads it after the phases. When true, the scan marker is removed.
		/// </summary>
		private volatile bool _mapsChanged;
		/// <summary>
		/// Starts with zero free slots, so any Wait blocks until SyncMaps releases it after
		/// locating the drive. From then on it admits one device operation at a time, and every
		/// holder releases it in a finally block.
		/// </summary>
		private SemaphoreSlim _deviceAccessSemaphore = new SemaphoreSlim(0, 1);

		private SyncDevice _device;
		private ProductType _deviceType;
		private SyncStatusChangedHandler SyncStatusChanged;
		private ProgressTracker _progress;
		private SyncRestClient.SyncRestClient _restClient;

		/// <summary>
		/// True once CancelTasks has been called with userCancelled during the current run;
		/// InitializeNewMapSync clears it.
		/// </summary>
		public bool UserCancelledMapSync 
		{
			get 
			{
				return _userCancelledMapSync;
			}
		}

		/// <summary>
		/// SyncMaps reads MassStorageMode from this manager in its final block, so it needs a value
		/// by then. DeviceRemovedEvent clears that mode.
		/// </summary>
		public IDeviceManager DeviceManager
		{
			get { return _deviceManager; }
			set { _deviceManager = value; }
		}

		/// <summary>
		/// Builds the device-relative map paths and a fresh cancellation source. No device or
		/// network access happens here; the tasks are built later by the Create methods.
		/// </summary>
		public DeviceMaps(SyncDevice device, SyncStatusChangedHandler syncStatusCallback, ProductType deviceType, SyncRestClient.SyncRestClient rest, Platform platform)
		{
			_deviceBaseMapsPath = Path.Combine("Dorleren", "maps");
			_deviceDownloadMapsPath = Path.Combine(_deviceBaseMapsPath, "download");
			_devicePreloadMapsPath = Path.Combine(_deviceBaseMapsPath, "preload");
			_deviceAccessSemaphore = new SemaphoreSlim(0, 1);

			_device = device;
			_deviceType = deviceType;
			_progress = new ProgressTracker();
			SyncStatusChanged = syncStatusCallback;
			_restClient = rest;
			_platform = platform;

			// CancelTasks cancels this source, and the constructor is the only place that creates
			// it.
			SyncMapsCancellationTokenSource = new CancellationTokenSource();
		}

		// We have to perform our own copy on these files because they are compressed and 
		// the Device manager doesn't know how to decompress them.
		private bool MoveMapPackageFile(string fromFile, string toFile, CancellationToken cancelMapsToken)
		{
			// Copies one cached file to the device with resume. The destination is opened without
			// truncation, its current length becomes the start offset in the source, and the rest
			// is appended in 1 MB blocks. Example: 30 MB already on the device from a 100 MB file
			// means reading starts at 30 MB and 70 blocks follow. It returns false on cancel or on
			// any exception, leaving the partial file in place for the next attempt.
			long originalPosition = 0;
			long trackingTotalSize = 0;
			long trackingCompletedSize = 0;

			try
			{
				// If we have a partial file, we will try and resume the copy
				var copyingFile = new FileInfo(toFile);
				_progress.CurrentCopyTask = copyingFile.Name;
				Directory.CreateDirectory(Path.GetDirectoryName(toFile));
		
				var buffer = new byte[BYTES_TO_MB]; // Copy 1 MB at a time, (tweak to higher values for faster)						

				// Copy the data for the file from one stream to another
				using (FileStream fileToCopyStream = new FileStream(fromFile, FileMode.Open, FileAccess.Read))
				{
					// Total size is captured once for progress. The completed size starts at the
					// resumed offset, so progress begins partway through.
					trackingTotalSize = fileToCopyStream.Length;
					using (FileStream deviceDestinationStream = new FileStream(toFile, FileMode.OpenOrCreate, FileAccess.Write))
					{
						int buffLength = 0;
						deviceDestinationStream.Seek(0, SeekOrigin.End); // Check the size of the file on the device already
						originalPosition = deviceDestinationStream.Position; // Save the original position
						trackingCompletedSize = originalPosition;

						fileToCopyStream.Position = originalPosition;
						// The passed token is checked before each write and the instance token
						// after it. If the destination is already as long as the source, nothing
						// is copied and the file is reported complete.
						while ((buffLength = fileToCopyStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							// Check if the user has canceled before continuing to copy the file
							if (CkMapsCancelled(cancelMapsToken))
							{
								return false;
							}

							trackingCompletedSize += buffLength;
							deviceDestinationStream.Write(buffer, 0, buffLength);

							// Set on the first block written, even if the copy later fails, so the
							// scan marker is removed whenever device contents were touched.
							_mapsChanged = true;

							_progress.Update(new TrackedItem(toFile, ItemSetType.FileCopy, trackingTotalSize, -1, trackingCompletedSize));
							ReportMapProgress();

							if (CkMapsCancelled(SyncMapsCancellationTokenSource.Token))
							{
								return false;
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Exceptions are logged at Info and turned into false. MoveMapPackageFiles then
				// copies no further files and skips the rename.
				_log.Info(e);
				return false;
			}
			// Finished copying the package file
			_progress.CompleteItem(ItemSetType.FileCopy, toFile);
			ReportMapProgress();

			return true;
		}

		/// <summary>
		/// Drops the references to queued download and move tasks without cancelling them. Any task
		/// still running carries on, but SyncMaps no longer waits on it.
		/// </summary>
		public void ClearTasks()
		{
			pkgDownloadTasks.Clear();
			pkgMoveTasks.Clear();
		}

		/// <summary>
		/// Cancels the shared source, which the download, copy and cleanup loops poll. A
		/// device-removal cancel passes false, so it can never clear a user cancel that came first.
		/// </summary>
		public void CancelTasks(bool userCancelled = false)
		{
			if(MapDownloadAndCopyTask != null || SyncMapsCancellationTokenSource != null)
			{
				SyncMapsCancellationTokenSource.Cancel();
				_userCancelledMapSync |= userCancelled;  // Set to true but don't reset to false
				if(userCancelled) {
					_log.Warn("User has chosen to cancel map sync.");
				}
			}
		}

		/// <summary>
		/// Runs one full map sync on the calling thread and blocks until both phases and their
		/// moves finish. issuedEjectCommand becomes true only once EjectDrive has been called.
		/// Exceptions from the tasks come back through Wait as AggregateException. The outer
		/// finally always completes all progress and sets RaiseEvents back to true.
		/// </summary>
		public void SyncMaps(long imei, out bool issuedEjectCommand)
		{
			try 
			{
				issuedEjectCommand = false;
				InitializeNewMapSync();

				// Neither task exists when the Create methods were not called, the device is not
				// an Explorer3, or fetching the download list threw. In that case mass storage is
				// never enabled.
				if(MapDownloadAndCopyTask == null && PreloadScanTask == null)
				{
					_log.Info("Quitting Sync Maps early, no tasks.");
					return;
				}

				// We want to find the disk that is the end result of us enabling mass storage on the device
				// Get all the disks that are present at the moment
				DriveInfo[] originalDisks = DriveInfo.GetDrives();

				// Enable mass storage to connect the device to the computer
				_log.Info("Enabling Mass Storage...");
				_device.EnableMassStorageMode();

				// Get all the disks again
				DriveInfo[] newDisks = DriveInfo.GetDrives();

				// Remove the existing disks and HDs from the new list - 
				// this leaves the mass storage generated disk
				foreach (var newDrive in newDisks)
				{					
					// Drives are matched by name, and only the first name missing from the earlier
					// snapshot is used.
					if (!originalDisks.Any(x => x.Name == newDrive.Name))
					{
						_deviceDriveToUse = newDrive;
						break;
					}
				}

				// This Release opens the semaphore, which started at zero, and lets any waiting
				// device work proceed. It runs even when no drive was found.
				_deviceAccessSemaphore.Release();

				if (_deviceDriveToUse == null)
				{
					_log.Error("Failed to find a drive after EnableMassStorageMode(), skipping maps.");
					// Without a drive, no task is started. The device is restarted and the call
					// returns through the outer finally.
					_device.Restart();
					return;
				}

				_log.InfoFormat("In mass storage, found drive '{0}', starting tasks...", _deviceDriveToUse.Name);
				// The preload and download folders are created before the tasks run, so the scans,
				// moves and deletes that follow find them.
				CreateMapsDirsIfMissing();
				FixDrive();

				try 
				{
					if(MapDownloadAndCopyTask != null)
					{						
						// The download task and its moves are awaited before the preload task
						// starts, so the two phases never copy to the device at the same time.
						MapDownloadAndCopyTask.Start();
						MapDownloadAndCopyTask.Wait();

						// WaitAll also covers the delete task added inside the download task. A
						// faulted or cancelled member makes it throw, which skips the preload
						// phase but still runs the finally block.
						Task.WaitAll(pkgMoveTasks.ToArray());
						_log.Info("Done with MapDownloadAndCopyTask");
					}

					if(PreloadScanTask != null)
					{
						PreloadScanTask.Start();
						PreloadScanTask.Wait();

						Task.WaitAll(pkgMoveTasks.ToArray());
						_log.Info("Done with PreloadScanTask");
					}
				} 
				finally
				{
					DeleteScanMarkerIfMapsChanged();

					// DeviceRemovedEvent sets MassStorageMode to false on disconnect, so a false
					// value here means the drive went away mid-sync. Throwing at this point skips
					// the eject and the settings write.
					if (!DeviceManager.MassStorageMode)
					{
						_log.Warn("Device was unplugged before map copy finished.");
						throw new Exception(RESOURCES_SYNCAPP.SYNCAPP_DEVICE_UNPLUGGED_IN_MAP_SYNC);
					}
					Thread.Sleep(2000);
					// The manager is chosen from the platform passed to the constructor and handed
					// to EjectDrive.
					IMassStorageManager usbmgr = MassStorageManagerFactory.GetManager(_platform);
					_device.EjectDrive(_deviceDriveToUse, usbmgr);
					issuedEjectCommand = true;

					// This runs only after the eject, when the account has no hunt and this
					// instance deleted a hunt map folder. The queued row is then written to the
					// device's settings table exactly as built.
					if (!_restClient.UserHasHunt(imei) && _huntMapsDeleted)
					{
						// Hunt maps were removed for a user without hunt, update the device record.
						var msgQueue = new Queue<string>();
						msgQueue.Enqueue("i,1624," + "1");
						var table = _device.GetTable(TableNames.Settings);
						_device.BatchTableWrite(table, msgQueue);
					}
					_log.Info("Mass storage Leave;");
				}

			} 
			finally 
			{
				_progress.CompleteAllItems();
				ReportMapProgress();
				_device.RaiseEvents = true;
			}
		}

		/// <summary>
		/// Holds the device semaphore while it checks for the .metadata_never_index marker at the
		/// drive root, tries to turn off Spotlight indexing for the volume, and creates the marker.
		/// Failures in either step are logged and ignored.
		/// </summary>
		private void DisableSpotlight() 
		{
			try
			{
				_deviceAccessSemaphore.Wait();

				var targetDir = _deviceDriveToUse.Name;
				// The drive name gets a trailing separator so the marker name can be appended by
				// string concatenation.
				if (!targetDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					targetDir += Path.DirectorySeparatorChar.ToString();
				}
				if (File.Exists(targetDir + ".metadata_never_index"))
				{
					// no need to do this twice
					return;
				}

				try
				{
					DisableSpotlightForVolume(targetDir);
				}
				catch (Exception ex)
				{
					_log.Info("Error disabling Spotlight, continue", ex);
				}

				try
				{
					//touch Disables Spotlight indexer on the target volume
					File.Create(targetDir + ".metadata_never_index"); 
					_log.Info("Metadata never index file successfully created");
				}
				catch (Exception ex)
				{
					_log.Info("Error creating metadata file, continue", ex);
				}

			}
			finally
			{
				_deviceAccessSemaphore.Release();
			}
		}

		/// <summary>
		/// Deletes the scanMarker file that user for the file scan speedup if we know that we've removed previously unseen map packages.
		/// This way the scan will find all the previously unseen files and move them to the "known" parent maps directory.
		/// </summary>
		private void DeleteScanMarkerIfMapsChanged() 
		{
			// Copies, moves and deletes in this run set the flag. The marker is at
			// drive/Dorleren/maps/scanMarker. A failure is logged, not thrown, so the eject in
			// SyncMaps' finally block still goes ahead.
			if(!_mapsChanged)
			{
				return;
			}

			// Get the scanMarker file for the file scan speedup
			string path = "";
			try 
			{
				path = Path.Combine(Path.Combine(_deviceDriveToUse.Name, _deviceBaseMapsPath), "scanMarker");
				if(File.Exists(path)) {
					File.Delete(path);
				}
				_log.Info("Done with DeleteScanMarkerIfMapsChanged");
			}
			catch(Exception ex) {
				_log.Error(new { Message = "Failed to delete scan marker.", ScanFile = path }, ex);
			}
		}

		/// <summary>
		/// Status callback for disconnects. On NotConnected it clears MassStorageMode, which makes
		/// SyncMaps throw the unplugged message, and it cancels without marking the cancel as
		/// user-initiated. Other statuses are ignored.
		/// </summary>
		public void DeviceRemovedEvent(SyncStatus status, string message = null, object data = null)
		{
			if (status == SyncStatus.NotConnected)
			{
				if (this.DeviceManager != null) this.DeviceManager.MassStorageMode = false;
				CancelTasks();
			}
		}

		/// <summary>
		/// Fetches the preload list now, at creation time, and builds an unstarted task. The task
		/// compares the list with the device's preload folders, laid out as
		/// type/package_id/version. The token goes in as the task state, not as its cancellation
		/// token, and reaches DownloadAndMoveFiles unchanged.
		/// </summary>
		public void CreatePreloadScanTask(long imei)
		{
			if (_deviceType != ProductType.Explorer3)
				return;

			var maps = _restClient.GetPreloadMapUrls(imei);

			// Scan the device for preloaded maps
			PreloadScanTask = new Task(cancellation =>
			{
				var updateMapPackages = new List<MapPackage>();
				// A missing or empty list does nothing. Unlike the download phase, no deletion
				// follows.
				if (maps == null || maps.packages == null || maps.packages.Length == 0)
					return;

				try
				{
					// Blocks until SyncMaps has found the drive and released the semaphore.
					_deviceAccessSemaphore.Wait();

					// Sorting puts each type's packages together, and the loop relies on this
					// because it inspects the type folder only when the type changes. Example:
					// with types A, A, B and no A folder, both A packages are queued at the first
					// A, and the second A is skipped through addMissing.
					var ordered = maps.packages
						.OrderBy(x => x.type)
						.ThenBy(z => z.package_id)
						.ToList();
					
					string currentType = null;
					bool addMissing = false;
					foreach (var map in ordered)
					{
						if (map.type != currentType)
						{
							currentType = map.type;
							addMissing = false;
							var directory = Path.Combine(_deviceDriveToUse.Name, _devicePreloadMapsPath, map.type);
							if (!Directory.Exists(directory))
							{
								// No existing map, so add all from this type
								updateMapPackages.AddRange(ordered.Where(x => x.type == map.type).ToList());
								addMissing = true; // this is all we need for this directory
								continue;
							}
						}

						// Example: package 12, version 3, of type T is queued when T/12 is
						// missing, or when T/12 exists but T/12/3 does not.
						if (!addMissing)
						{
							var directory = Path.Combine(_deviceDriveToUse.Name, _devicePreloadMapsPath, map.type, map.package_id);
							if (!Directory.Exists(directory))
							{
								// The unit does not have this map, download it
								updateMapPackages.Add(map);
							}
							else
							{
								var versionedDirectory = Path.Combine(
									_deviceDriveToUse.Name, _devicePreloadMapsPath, 
									map.type, map.package_id, map.version.ToString()); 
								if(!Directory.Exists(versionedDirectory))
								{
									updateMapPackages.Add(map);
								}
							}
						}
					}
				}
				finally
				{
					_deviceAccessSemaphore.Release();
				}

				// Downloading comes after the finally block. The move continuations each take the
				// semaphore, so this scan must not still be holding it.
				if (updateMapPackages.Any())
				{
					// This clears the task lists, so nothing queued before this point is still
					// tracked afterwards; the change and cancel flags of the download phase stay.
					ClearTasks();
					SyncStatusChanged(SyncStatus.MapsStarted, null, null);
					// set available packages to download to the correct directory on the device
					updateMapPackages.ForEach(z => z.TargetDirectory = _devicePreloadMapsPath);
					DownloadAndMoveFiles(updateMapPackages, cancellation);
				}
			}, SyncMapsCancellationTokenSource.Token);
		}

		/// <summary>
		/// Resets per-run state and raises MapsStarted before any device or network work. The
		/// callback therefore sees the start even when SyncMaps then returns early.
		/// </summary>
		private void InitializeNewMapSync()
		{
			ClearTasks();
			_mapsChanged = false;
			_progress.Clear();
			_userCancelledMapSync = false;
			SyncStatusChanged(SyncStatus.MapsStarted, null, null);
		}

		/// <summary>
		/// Fetches the map list and makes sure the local cache folder exists, then builds an
		/// unstarted task. That task deletes device folders that are not in the list and downloads
		/// and moves the listed packages. Any exception while fetching is logged, and
		/// MapDownloadAndCopyTask is then not assigned.
		/// </summary>
		public void CreateMapDownloadAndMoveTasks(long imei)
		{
			try
			{
				if (_deviceType != ProductType.Explorer3)
					return;

				var maps = _restClient.GetMapUrls(imei);

				string cachePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
				string cachedMapFolderPath = cachePath + System.IO.Path.DirectorySeparatorChar + CacheDirName;
				if (!Directory.Exists(cachedMapFolderPath))
				{
					Directory.CreateDirectory(cachedMapFolderPath);
				}

				MapDownloadAndCopyTask = new Task(syncMapsCancellationToken =>
				{
					var cancelMapsToken = (CancellationToken)syncMapsCancellationToken;
					var mapPackages = new List<MapPackage>();

					if (CkMapsCancelled(cancelMapsToken))
					{
						return;
					}

					// With no packages, the full delete task runs with an empty known list and
					// removes every second-level folder under the device download folder.
					if (maps == null || maps.packages == null || maps.packages.Length == 0)
					{
						if(mapPackages.Count == 0)
						{
							pkgMoveTasks.Add(CreateAndStartFullDeleteTask());
							return;
						}
					}

					// Hunt maps are only included if the user has hunt on their account
					if(!_restClient.UserHasHunt(imei)) {
						// Without hunt on the account, hunt-type packages are dropped. The
						// unknown-file task below then treats their device folders as unknown and
						// deletes them, which sets _huntMapsDeleted.
						mapPackages.AddRange(maps.packages.Where(p => { return !_earthmateHuntTypes.Where(s => s.Contains(p.type)).Any(); }));
					}
					else {
						mapPackages.AddRange(maps.packages);
					}

					// Runs under the device semaphore alongside the downloads. Once started it is
					// added to pkgMoveTasks so SyncMaps waits for it.
					var deleteUnknownTask = new Task<bool>(() => DeleteUnknownDownloadFiles(mapPackages.ToArray()));

					if(CkMapsCancelled(cancelMapsToken))
					{
						return;
					}

					deleteUnknownTask.Start();
					pkgMoveTasks.Add(deleteUnknownTask);

					if(CkMapsCancelled(cancelMapsToken))
					{
						return;
					}

					// The same token object is passed on as state. If DownloadAndMoveFiles throws
					// for lack of cache space, this task faults and SyncMaps' Wait rethrows the
					// error.
					DownloadAndMoveFiles(mapPackages, cancelMapsToken);

				}, SyncMapsCancellationTokenSource.Token);
			}
			catch (Exception e)
			{
				_log.Error ("Error creating Map Download task", e);
			}
		}

		/// <summary>
		/// Creates one download item per file, keyed by URL with its expected size.
		/// DownloadMapPackageFile and the progress handler refer to items by that same URL.
		/// </summary>
		private List<TrackedItem> TrackedItemsForDownload(List<MapPackage> mapPackages)
		{
			var itemsForDownload = new List<TrackedItem>();
			mapPackages.ForEach(x => x.files.ToList().ForEach(y =>
			{
				itemsForDownload.Add(new TrackedItem(ItemSetType.Download, y.url, y.size));
			}));

			return itemsForDownload;
		}

		/// <summary>
		/// Creates one copy item per file, keyed by its full path in the package's temporary folder
		/// on the device. MoveMapPackageFile reports progress under the same path, so the drive
		/// must already be known.
		/// </summary>
		private List<TrackedItem> TrackedItemsForCopy(List<MapPackage> mapPackages)
		{
			var itemsForCopy = new List<TrackedItem>();
			string directory = _deviceDownloadMapsPath;
			foreach (var package in mapPackages)
			{
				if (!string.IsNullOrEmpty(package.TargetDirectory))
				{
					directory = package.TargetDirectory;
				}
				var loadDirectory = Path.Combine(_deviceDriveToUse.Name, directory, package.SyncFilePathTemp);
				foreach (var file in package.files)
				{
					var filePath = Path.Combine(loadDirectory, file.name);
					itemsForCopy.Add(new TrackedItem(ItemSetType.FileCopy, filePath, file.size));
				}
			}
			return itemsForCopy;
		}

		/// <summary>
		/// Adds up the expected byte sizes of every file in every package, including files already
		/// in the cache.
		/// </summary>
		long GetTotalFileSize(List<MapPackage> packages)
		{
			long sizeOfAllFiles = 0;
			foreach (var package in packages)
			{
				foreach (var file in package.files)
				{
					sizeOfAllFiles += file.size;
				}
			}
			return sizeOfAllFiles;
		}

		/// <summary>
		/// Returns -1 when no ready drive has exactly this name, which makes the space check in
		/// DownloadAndMoveFiles fail.
		/// </summary>
		long GetAvailableSpace(string driveName)
		{
			long availableSpace = -1;
			foreach (var drive in DriveInfo.GetDrives()) 
			{
				if (drive.IsReady && drive.Name == driveName)
				{
					availableSpace = drive.AvailableFreeSpace;
				}
			}
			return availableSpace;
		}

		/// <summary>
		/// Uses GB when the size is at least one GB and MB otherwise, with two decimals in the
		/// given culture. Example: 1,610,612,736 bytes gives 1.50GB; 524,288,000 bytes gives
		/// 500.00MB.
		/// </summary>
		string GetHumanizedFileSize(long sizeInBytes, CultureInfo culture)
		{
			var measurement = "";
			long bytesModifier = 0;
			if (sizeInBytes / BYTES_TO_GB >= 1)
			{
				measurement = "GB";
				bytesModifier = BYTES_TO_GB;
			}
			else
			{
				measurement = "MB";
				bytesModifier = BYTES_TO_MB;
			}

			return ((double)sizeInBytes / bytesModifier).ToString("0.00", culture) + measurement;
		}

		/// <summary>
		/// Checks cache space and registers every file for progress. It then creates a download
		/// task per package, each chained to a move continuation. Downloads run two at a time and
		/// are awaited here. The moves queue on the device semaphore, and SyncMaps awaits them
		/// later. A background pass then prunes older version folders from the local cache.
		/// </summary>
		private void DownloadAndMoveFiles(List<MapPackage> packages, object cancelMapsCancellationToken)
		{
			var spaceAvailable = GetAvailableSpace(_cacheRootDrive);
			var totalSize = GetTotalFileSize(packages);
			var bufferSpaceNeeded = (1024 * 1024 * 500);
			// The cache drive needs the packages' total size plus 500 MB free. Example: 2 GB of
			// packages needs about 2.49 GB, so with 2.3 GB free the method throws before any
			// download.
			if (spaceAvailable < totalSize + bufferSpaceNeeded)
			{
				var culture = Localizer.GetCurrentCulture();
				var acceptedSpaceAvailable = GetHumanizedFileSize(spaceAvailable, culture);
				var requestedSpaceNeeded = GetHumanizedFileSize(totalSize + bufferSpaceNeeded, culture);
				throw new Exception(
					string.Format(RESOURCES_SYNCAPP.SYNCAPP_NOT_ENOUGH_SPACE,
					              requestedSpaceNeeded, acceptedSpaceAvailable));
			}
			var cancelMapsToken = (CancellationToken)cancelMapsCancellationToken;
			// Clearing here drops the items of an earlier phase, so the report covers only this
			// call's packages.
			_progress.Clear();
			_progress.AddItems(TrackedItemsForDownload(packages));
			_progress.AddItems(TrackedItemsForCopy(packages));

			foreach (var pkg in packages)
			{
				if (CkMapsCancelled(cancelMapsToken))
				{
					return;
				}

				// The token is task state for DownloadMapPackageFiles. The continuation receives
				// the instance token as its real cancellation token, so once that source is
				// cancelled, a continuation that has not begun is cancelled instead of moving
				// files.
				Task<Dictionary<string, bool>> task = new Task<Dictionary<string, bool>>(x => DownloadMapPackageFiles(pkg, x), cancelMapsToken);
				pkgDownloadTasks.Add(task);
				pkgMoveTasks.Add(task.ContinueWith(x => MoveMapPackageFiles(x.Result, pkg, cancelMapsToken), SyncMapsCancellationTokenSource.Token));
			}

			// Max of 2 threads
			var options = new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = cancelMapsToken };
			// Each body starts one task and waits for it, so at most two downloads run at once. A
			// cancelled token stops new bodies from starting and makes Parallel.ForEach throw
			// OperationCanceledException.
			System.Threading.Tasks.Parallel.ForEach(pkgDownloadTasks, options, x =>
			{
				x.Start();
				x.Wait();
			});

			Task.WaitAll(pkgDownloadTasks.ToArray());

			// The list is cleared so these tasks are not started again. Their moves stay in
			// pkgMoveTasks.
			pkgDownloadTasks.Clear();
			// This cleanup is not awaited and runs on the pool while SyncMaps waits on the moves.
			// For each package, only numeric version folders below the current version are
			// removed. Example: with version 5, folders 3 and 4 go, while 5, 6 and tmp remain.
			Task.Factory.StartNew(x =>
			{
				foreach (var p in packages)
				{
					var cachePackageDir = Path.Combine(_cacheDir, _deviceDownloadMapsPath, p.type, p.package_id);
					// Packages whose type or id would resolve outside the cache download folder
					// are skipped.
					if (!IsPathInside(Path.Combine(_cacheDir, _deviceDownloadMapsPath), cachePackageDir))
					{
						continue;
					}
					foreach (var dir in Directory.GetDirectories(cachePackageDir))
					{
						if (CkMapsCancelled(SyncMapsCancellationTokenSource.Token))
						{
							break;
						}

						var folder = dir.Split(Path.DirectorySeparatorChar).Last();
						if (folder != p.version.ToString())
						{
							int v = 0;
							if (int.TryParse(folder, out v))
							{
								if (v < p.version)
								{
									Directory.Delete(dir, true);
								}
							}
						}
					}
				}
			}, cancelMapsCancellationToken);
		}

		/// <summary>
		/// Starts a delete task with an empty known list, which removes every second-level folder
		/// under the device download folder.
		/// </summary>
		private Task<bool> CreateAndStartFullDeleteTask()
		{
			var deleteTask = new Task<bool>(() => DeleteUnknownDownloadFiles(new MapPackage[0]));
			deleteTask.Start();
			return deleteTask;
		}

		/// <summary>
		/// Runs as the continuation of a package download and holds the device semaphore for the
		/// whole package, so packages move one at a time. Files are copied into the package's
		/// temporary folder, which is renamed to SyncFilePath only after every copy succeeds.
		/// Sibling version folders are then deleted. If the final folder already exists, the
		/// package is in place and only its progress is completed.
		/// </summary>
		private bool MoveMapPackageFiles(Dictionary<string, bool> mapFilesToMove, MapPackage mapPackage, CancellationToken cancelMapsToken)
		{
			bool mapFilesMoved = true;
			try
			{
				_deviceAccessSemaphore.Wait();

				var directory = _deviceDownloadMapsPath;
				if (!string.IsNullOrEmpty(mapPackage.TargetDirectory))
				{
					directory = mapPackage.TargetDirectory;
				}
				var fromPath = Path.Combine(_deviceDriveToUse.Name, directory, mapPackage.SyncFilePathTemp);
				var toPath = Path.Combine(_deviceDriveToUse.Name, directory, mapPackage.SyncFilePath);
				var packageBase = Path.Combine(_deviceDriveToUse.Name, directory);

				// The temporary and final paths must both resolve inside the target maps folder;
				// otherwise nothing is touched and false is returned.
				if (!IsPathInside(packageBase, fromPath) || !IsPathInside(packageBase, toPath))
				{
					_log.Info("Map package path " + mapPackage.SyncFilePath + " is outside the maps folder, so no files for the package will be moved to the device");
					return false;
				}

				// An empty result also falls to the else branch and marks nothing, for example
				// when a download was cancelled before its first file.
				if (mapFilesToMove.Count > 0 && !Directory.Exists(toPath))
				{
					// Any failed file stops the package before anything is written, so a failed
					// download never reaches the device as a partial set.
					if (mapFilesToMove.Any(x => !x.Value))
					{
						_log.Info("Not all map files for the package " + toPath + "downloaded properly, so no files for the package will be moved to the device");
						return false;

					}
					try
					{
						// Records whether the temporary folder survived an earlier attempt. Only
						// then are files compared with their expected sizes, so ones already
						// staged can be skipped.
						bool toExists = Directory.Exists(fromPath);

						//We did not reach the target, move the downloaded package to the device
						foreach (KeyValuePair<string, bool> file in mapFilesToMove)
						{
							if (CkMapsCancelled(cancelMapsToken))
							{
								return false;
							}

							var cachedFile = file.Key;
							var toFileName = Path.GetFileName(cachedFile) ?? string.Empty;
							// fromPath starts at the drive root, so Path.Combine ignores directory
							// and the file lands directly in the temporary folder.
							var toFile = Path.Combine(directory, fromPath, toFileName);
							if (toExists)
							{
								var potentialCompletedFile = new FileInfo(toFile);
								if (potentialCompletedFile.Exists &&
								    potentialCompletedFile.Length ==
								    mapPackage.files.Where(x => x.name == toFileName).FirstOrDefault().size)
								{
									_log.Info("Skipping file " + potentialCompletedFile.Name + " it appeared to already be staged");
									_progress.CompleteItem(ItemSetType.FileCopy, toFile);
									ReportMapProgress();
									continue;
								}
							}

							// The && stops copying after the first failure. The remaining files
							// are still iterated but not copied, and the rename is skipped.
							mapFilesMoved = mapFilesMoved && MoveMapPackageFile(cachedFile, toFile, cancelMapsToken);
						}

						if (mapFilesMoved)
						{
							try
							{
								if (CkMapsCancelled(cancelMapsToken))
								{
									return false;
								}

								// Renaming the completed temporary folder makes the package appear
								// at its final path in one step.
								Directory.Move(fromPath, toPath);
								_mapsChanged = true;

								// Delete old files
								string pkgDirectoryPath = Path.Combine(_deviceDriveToUse.Name, directory, mapPackage.SyncPackageDirectory);
								if (IsPathInside(packageBase, pkgDirectoryPath) && Directory.Exists(pkgDirectoryPath))
								{
									// Every sibling folder not named as the current version is
									// removed, whether older or newer. Example: with version 7,
									// folders 6 and 8 are both deleted.
									foreach (var dir in Directory.GetDirectories(pkgDirectoryPath))
									{
										if (dir.Split(Path.DirectorySeparatorChar).Last() != mapPackage.version.ToString())
										{
											Directory.Delete(dir, true);
										}
									}
								}
							}
							catch (Exception e)
							{
								_log.Info("Exception renaming package version directory to permanent name for: " + mapPackage.SyncFilePath, e);
								mapFilesMoved = false;
							}
						}
					}
					catch (Exception e)
					{
						_log.Info("Exception moving map package files for package " + mapPackage.SyncFilePath, e);
						mapFilesMoved = false;
					}
				}
				else
				{
					//All previously downloaded files are in place
					foreach (var file in mapFilesToMove)
					{
						_progress.CompleteItem(ItemSetType.FileCopy, Path.Combine(directory, fromPath, Path.GetFileName(file.Key) ?? string.Empty));
						ReportMapProgress();
					}
				}
			}		
			catch (Exception e) 
			{
				_log.Info ("Exception moving files to device: " + e.Message, e);
				return mapFilesMoved;
			}
			finally
			{
				// Released on every exit path, including the early returns inside the try.
				_deviceAccessSemaphore.Release();
			}

			return mapFilesMoved;
		}

		/// <summary>
		/// Reads the token without throwing; callers return on true.
		/// </summary>
		private bool CkMapsCancelled(CancellationToken cancelMapsToken)
		{
			return cancelMapsToken.IsCancellationRequested;
		}

		/// <summary>
		/// Compares full paths after GetFullPath resolves dot segments, requiring the base plus a
		/// separator as a case-insensitive prefix. Example: with base C:\c\download,
		/// C:\c\download\a\b is inside, C:\c\download2\a is not, and C:\c\download\..\x resolves
		/// outside. The base itself is not inside.
		/// </summary>
		private static bool IsPathInside(string baseFolder, string path)
		{
			var fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Deletes each second-level folder under the device download folder (the type, then the
		/// next level) unless a kept package's folder lies at or below it. Known folders are the
		/// parents of each package's SyncFilePath. Example: if a package's path were T/42/3, then
		/// T/42 is kept and T/99 is deleted. Each failure is logged and the sweep continues. The
		/// last failure is rethrown at the end, so the task faults.
		/// </summary>
		private bool DeleteUnknownDownloadFiles(MapPackage[] mapPackages)
		{
			try
			{
				_deviceAccessSemaphore.Wait();

				List<string> knownMaps = new List<string>();
				List<DirectoryInfo> knownMapDirectories = new List<DirectoryInfo>();
				DirectoryInfo basemapDir = new DirectoryInfo(Path.Combine(_deviceDriveToUse.Name, _deviceDownloadMapsPath));

				foreach (var package in mapPackages)
				{
					var pkgDirPath = Path.Combine(_deviceDriveToUse.Name, _deviceDownloadMapsPath, package.SyncFilePath);
					knownMapDirectories.Add(new FileInfo(pkgDirPath).Directory);
					if (Directory.Exists(pkgDirPath))
					{
						knownMaps.AddRange(Directory.GetFiles(pkgDirPath, "*", SearchOption.AllDirectories));
					}
				}

				// Act like the drive is only supposed to have the known Maps
				DirectoryInfo[] firstLevelDirs = basemapDir.GetDirectories();
				Exception thrown = null;
				foreach (DirectoryInfo firstLevelDir in firstLevelDirs)
				{
					DirectoryInfo[] secondLevelDirs = firstLevelDir.GetDirectories();
					foreach (DirectoryInfo secondLevel in secondLevelDirs)
					{
						// A folder is kept when it is a kept package's folder or one of its parents.
						if (!knownMapDirectories.Any(x => { return (x.FullName + Path.DirectorySeparatorChar).StartsWith(secondLevel.FullName + Path.DirectorySeparatorChar); }))
						{
							try
							{
								System.IO.Directory.Delete(secondLevel.FullName, true);

								// The parent is the type folder; its name is lowercased before the
								// hunt substring check.
								var typeName = secondLevel.Parent.Name.ToLower();
								if (_earthmateHuntTypes.Where(t => t.Contains(typeName)).Any())
								{
									_huntMapsDeleted = true;
								}
								_mapsChanged = true;
							}
							catch (Exception ioEx)
							{
								_log.Error("Failed to delete Directory " + secondLevel.FullName, ioEx);
								thrown = ioEx;
							}
						}
					}
				}
				if (thrown != null)
				{
					// We want to make sure that a map package is not partied 
					// on a device, if we cannot delete a file when we need to
					throw thrown;
				}
			}
			finally
			{
				_deviceAccessSemaphore.Release();
			}

			return true;
		}

		/// <summary>
		/// Creates the preload and download folders on the drive while holding the semaphore.
		/// CreateDirectory also creates Dorleren/maps when it is absent.
		/// </summary>
		private void CreateMapsDirsIfMissing()
		{
			try
			{
				_deviceAccessSemaphore.Wait();
				string preloadPath = Path.Combine(_deviceDriveToUse.Name, _devicePreloadMapsPath);
				string downloadPath = Path.Combine(_deviceDriveToUse.Name, _deviceDownloadMapsPath);

				// Create the preload directory if it is not present
				if (!Directory.Exists(preloadPath))
				{
					Directory.CreateDirectory(preloadPath);
				}

				// Create the download directory if it is not present
				if (!Directory.Exists(downloadPath))
				{
					Directory.CreateDirectory(downloadPath);
				}
			}
			finally
			{
				_deviceAccessSemaphore.Release();
			}
		}

		/// <summary>
		/// Local folder that receives the extracted base file zip; each extraction deletes and
		/// recreates it.
		/// </summary>
		string BaseDataExtractFolder
		{
			get { return Path.Combine(_cacheDir, "Extracted"  ); }
		}

		/// <summary>
		/// Pulls the base maps out of our embedded resource and copies them where they belong if they are not
		/// present on the device.
		/// </summary>
		private void ReplaceMissingBaseFiles()
		{
			// Extraction happens while the semaphore is held, so other device work waits through
			// it as well.
			try
			{
				_deviceAccessSemaphore.Wait();
				ExtractZip();
				string[] baseFiles = Directory.GetFiles(BaseDataExtractFolder, "*", SearchOption.AllDirectories);
				var newDir = _deviceDriveToUse.Name;
				if(!newDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					newDir += Path.DirectorySeparatorChar.ToString();
				}

				// Copy each base file to the device if it is not already there
				foreach (string filePath in baseFiles)
				{
					if (CkMapsCancelled(SyncMapsCancellationTokenSource.Token))
					{
						return;
					}
					// Moves an extracted path onto the drive root by swapping the prefix. Example:
					// Extracted/a/b.dat becomes drive/a/b.dat.
					string newFilePath = filePath.Replace(BaseDataExtractFolder + Path.DirectorySeparatorChar.ToString(), newDir);

					// An existing file or folder of the same name is left untouched, so base files
					// are only ever added to the device, never overwritten.
					if (!File.Exists(newFilePath) && !Directory.Exists(newFilePath))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(newFilePath));
						File.Copy(filePath, newFilePath, true);

					}
				}

				// Delete strange directories that sometimes are created in the exame memory (Windows, Mac, Linux)
				if (Directory.Exists(newDir + ".Trashes"))
				{
					Directory.Delete(newDir + ".Trashes", true);
				}
				if (!File.Exists(newDir + ".Trashes"))
				{
					//touch Disables Trashes
					try
					{
						File.Create(newDir + ".Trashes").Close();
					}
					catch (Exception trashesEx)
					{
						_log.Info("Error creating trashes file, continue", trashesEx);
					}
				}

				// Delete hidden indexing garbage
				try
				{
					if (Directory.Exists(newDir + ".Spotlight-V100"))
					{
						Directory.Delete(newDir + ".Spotlight-V100", true);
					}
				}
				catch (Exception spotlightEx)
				{
					_log.Info("Error removing Spotlight directory, continue", spotlightEx);
				}
				// The .Trashes and .fseventsd deletions are not wrapped, so their failures
				// propagate after the semaphore is released and reach SyncMaps through FixDrive's
				// Wait.
				if (Directory.Exists(newDir + ".fseventsd"))
				{
					Directory.Delete(newDir + ".fseventsd", true);
				}
			}
			finally
			{
				_deviceAccessSemaphore.Release();
			}
		}

		/// <summary>
		/// Polls through a timer that first fires after one second and then every three seconds,
		/// passing the event to the task callback as state. It blocks until that event is
		/// signalled.
		/// </summary>
		private void DisableSpotlightForVolume(string targetDir)
		{
			AutoResetEvent wait = new AutoResetEvent(false);
			var task = new DisableSpotlightTask(10, targetDir, _log);
			using (var timer = new Timer(task.AttemptDisableSpotlight, wait, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3)))
			{
				wait.WaitOne();
				timer.Dispose();
			}
		}

		/// <summary>
		/// Runs the base file repair on a pool thread and blocks until it ends. Exceptions come
		/// back wrapped in AggregateException.
		/// </summary>
		public void FixDrive()
		{
			Task.Factory.StartNew(() =>
									  {
										  ReplaceMissingBaseFiles();
									  }).Wait();
		}

		/// <summary>
		/// Writes the embedded BaseFiles.zip, taken from the assembly returned by
		/// GetCallingAssembly, into the cache, then extracts it into a freshly cleared extraction
		/// folder. Any failure is only logged, so ReplaceMissingBaseFiles may find fewer files or
		/// none.
		/// </summary>
		private void ExtractZip()
		{
			try
			{
				string extractZipName = "BaseFiles.zip";
				string zipFilePath = Path.Combine(_cacheDir, extractZipName);
				// Clear the extracted package directory
				if (Directory.Exists(BaseDataExtractFolder))
					Directory.Delete(BaseDataExtractFolder, true);
				// Create the extracted package path if it doesn't exist
				Directory.CreateDirectory(BaseDataExtractFolder);

				// Copy the compressed package to the local file system
				using (Stream inReader = Assembly.GetCallingAssembly().GetManifestResourceStream("inReach.Sync.BaseFiles.IR3." + extractZipName))
				{
					using (FileStream outWriter = new FileStream(zipFilePath, FileMode.Create))
					{
						while (inReader.Position < inReader.Length)
						{
							var buff = new byte[inReader.Length];
							inReader.Read(buff, 0, (int)inReader.Length);
							outWriter.Write(buff, 0, (int)inReader.Length);
						}
					}
					inReader.Close();
				}

				// Extract the compressed package image
				FastZip zip = new FastZip();
				// A null file filter extracts every entry.
				zip.ExtractZip(zipFilePath, BaseDataExtractFolder, null);
			}
			catch (Exception e)
			{
				_log.Error(e);
			}
		}

		/// <summary>
		/// All progress goes through here as a Syncing status tagged Maps, carrying the tracker's
		/// current report. It is called from pool threads as well as from the caller's thread.
		/// </summary>
		private void ReportMapProgress()
		{
			SyncStatusChanged(SyncStatus.Syncing, "Maps", _progress.MapsProgressReport);
		}

		/// <summary>
		/// Downloads each file of a package, one after another, into
		/// cache/Dorleren/maps/download/type/package_id/version. It returns each local path mapped
		/// to whether that file is ready. A cancel returns the entries gathered so far.
		/// </summary>
		private Dictionary<string, bool> DownloadMapPackageFiles(MapPackage mapPackage, object cancelMapsCancellationToken)
		{
			var cancelMapsToken = (CancellationToken)cancelMapsCancellationToken;
			Dictionary<string, bool> mapFilesToMove = new Dictionary<string, bool>();
			var directory = Path.Combine(_cacheDir, _deviceDownloadMapsPath, mapPackage.type, mapPackage.package_id, mapPackage.version.ToString());
			Action<string, DownloadProgressChangedEventArgs> downloadProgress = (url, downloadProgressChangedEventArgs) =>
			{
				_progress.Update(new TrackedItem(url, ItemSetType.Download, downloadProgressChangedEventArgs));
				ReportMapProgress();
			};

			foreach (MapFile file in mapPackage.files)
			{
				if (CkMapsCancelled(cancelMapsToken))
				{
					return mapFilesToMove;
				}

				var destinationFilePath = Path.Combine(directory, file.name);

				try
				{
					// type, package_id and file name come from the server list, so the package
					// folder and the file path must both stay inside the cache download folder.
					if (!IsPathInside(Path.Combine(_cacheDir, _deviceDownloadMapsPath), directory) || !IsPathInside(directory, destinationFilePath))
					{
						throw new Exception("Map file path outside the map cache: " + destinationFilePath);
					}
					if (mapFilesToMove.ContainsKey(destinationFilePath))
					{
						throw new Exception("Duplicate map file: " + destinationFilePath);
					}
					Directory.CreateDirectory(directory);
					bool downloaded = DownloadMapPackageFile(file, destinationFilePath, downloadProgress, cancelMapsToken);
					mapFilesToMove.Add(destinationFilePath, downloaded);
				}
				catch(Exception ex)
				{
					_log.Warn("Error Downloading Map Package files", ex);
					// Indexer assignment records the failure whether or not the key already
					// exists, so a duplicate name also marks the first entry false.
					mapFilesToMove[destinationFilePath] = false;
				}
			}
			return mapFilesToMove;
		}

		/// <summary>
		/// A cached file with the expected byte length is reused without contacting the server.
		/// Example: an expected size of 5,000,000 bytes with 4,200,000 found means the whole file
		/// is downloaded again.
		/// </summary>
		private bool DownloadMapPackageFile(MapFile file, string destinationFilePath, Action<string, DownloadProgressChangedEventArgs> downloadProgress, CancellationToken cancelMapsToken)
		{
			FileInfo fileinfo = new FileInfo(destinationFilePath);
			if (!fileinfo.Exists)
			{
				// Never downloaded this map file, so download it
				return DownloadFile(file.url, destinationFilePath, downloadProgress, cancelMapsToken);
			}
			else
			{
				// See if the available copy is the right file
				if (fileinfo.Length != file.size)
				{
					_log.Info("Found wrong length file  in '" + _cacheDir + "', re-downloading '" + file.name + "'");
					return DownloadFile(file.url, destinationFilePath, downloadProgress, cancelMapsToken);
				}
			}
			// The file was already downloaded and is the correct length
			_progress.CompleteItem(ItemSetType.Download, file.url);
			ReportMapProgress();
			return true;
		}

		/// <summary>
		/// Blocks until DownloadFileCompleted fires, which also happens after CancelAsync. The call
		/// returns false on a cancel request, a failed download or an exception, and true otherwise.
		/// </summary>
		private bool DownloadFile(string url, string destination, Action<string, DownloadProgressChangedEventArgs> downloadProgress, CancellationToken cancelMapsToken)
		{
			// Cancellation is checked only inside progress events, so a cancel takes effect at the
			// next progress report. On completion, progress is reported once more with null event
			// args before the wait is released.
			using (WebClient client = new WebClient())
			{
				try
				{
					ManualResetEvent wait = new ManualResetEvent(false);
					Exception downloadError = null;
					Uri uri = new Uri(url);
					client.DownloadProgressChanged += (s, e) =>
					{
						downloadProgress(url, e);

						//Check if the user has canceled before continuing to download the file
						if(this.CkMapsCancelled(cancelMapsToken))
						{
							client.CancelAsync();
						}
					};
					client.DownloadFileCompleted += (s, e) =>
					{
						downloadError = e.Error;
						downloadProgress(url, null);
						wait.Set();
					};

					client.DownloadFileAsync(uri, destination);
					wait.WaitOne();						
					//Check if the user has canceled or the download failed
					if(this.CkMapsCancelled(cancelMapsToken) || downloadError != null)
					{
						return false;
					}
				}
				catch(Exception ex)
				{
					_log.Warn("Error downloading: " + url, ex);
					return false;
				}
			}
			return true;
		}
	}
}
