/*
 * Wraps a USB device manager so that reading and writing the device's CSV-style tables and
 * installing firmware go through one shared lock. Device work runs through `Locker`/`VoidLocker`
 * on a lock object the caller passes in, so any other code holding that same object is serialized
 * with it. `GetTable` checks the device's table version against the statically imported `Tables`
 * list before any sync writes. Each Sync method queues text commands and hands them to
 * `BatchTableWrite`. That call needs `lastDeviceVersion`, so `GetIMEI` or `GetIMEIAsync` must run
 * before any batch write succeeds. Failures are mostly reported through `DeviceError` and a false
 * return rather than thrown.
 */
using Common.Devices.Sync;
using static Common.Devices.Sync.inReachSE;
using AldeFen.Common.Attributes;
using AldeFen.Common.Devices.Usb;
using AldeFen.Common.Devices.Usb.Interfaces;
using inReach.Sync.Resources;
using log4net;
using LumenWorks.Framework.IO.Csv;
using SyncRestClient;
using SyncRestClient.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace inReach.Sync
{
	public class SyncDevice
	{
		/// <summary>
		/// Device manager that every device call is delegated to; its connect and disconnect events
		/// are re-raised as `DeviceChanged`.
		/// </summary>
		private IDeviceManager _devMgr;
		protected static ILog _log = LogManager.GetLogger(typeof(SyncDevice));
		/// <summary>
		/// Set only while `InstallFirmware` runs, so connect and disconnect notifications from the
		/// manager are dropped during flashing; it is cleared in that method's finally block.
		/// </summary>
		private bool _ignoreEvents;
		/// <summary>
		/// Set by `GetIMEI` and passed to every batch write; `BatchTableWrite` fails while it is
		/// still null.
		/// </summary>
		private DeviceVersion lastDeviceVersion;
		/// <summary>
		/// Supplied by the caller rather than created here, so the same lock can serialize this
		/// object with other users of the device.
		/// </summary>
		private readonly object _syncLock;

		public event DeviceStatusChange DeviceChanged;
		public event DeviceSyncErrorHandler DeviceError;

		public class TableNotFoundException : Exception
		{
			public TableNotFoundException(string message) : base(message) { }
		}

		public class UnsupportedTableVersion : Exception
		{
			private static string FormatErrorMessage(int? version, TableNames tableName)
			{
				return String.Format(
					"Sync App does not have a definition for version \"{0}\" of table \"{1}\". Please update the sync app.",
					version, tableName);
			}

			public UnsupportedTableVersion(int? version, TableNames tableName)
					: base(FormatErrorMessage(version, tableName)) { }
		}

		/// <summary>
		/// Subscribes to the manager's events at once; `Disconnect` removes these handlers again.
		/// </summary>
		public SyncDevice(IDeviceManager devMgr, object syncLock)
		{
			_syncLock = syncLock;
			_devMgr = devMgr;
			_devMgr.DeviceConnected += devMgr_DeviceConnected;
			_devMgr.DeviceDisconnected += _devMgr_DeviceDisconnected;
		}

		public bool RaiseEvents
		{
			get { return _devMgr.RaiseEvents; }
			set { _devMgr.RaiseEvents = value; }
		}

		/// <summary>
		/// Unhooks the handlers before telling the manager to disconnect, so that disconnect does
		/// not come back here as a `DeviceChanged` notification; the finalizer calls it too.
		/// </summary>
		public void Disconnect()
		{
			if(_devMgr != null)
			{
				_devMgr.DeviceConnected -= devMgr_DeviceConnected;
				_devMgr.DeviceDisconnected -= _devMgr_DeviceDisconnected;
				_devMgr.Disconnect();
			}
		}

		~SyncDevice()
		{
			Disconnect();
		}

		public void Connect()
		{
			VoidLocker(() => _devMgr.Connect());
		}

		void _devMgr_DeviceDisconnected(string devicePath)
		{
			if(_ignoreEvents)
			{
				return;
			}
			if(DeviceChanged != null) DeviceChanged(SyncStatus.NotConnected, null, null);
		}

		void devMgr_DeviceConnected(IDevice device)
		{
			if(_ignoreEvents)
			{
				return;
			}
			if(DeviceChanged != null) DeviceChanged(SyncStatus.Connected, null, null);
		}

		/// <summary>
		/// Checks for a connected device on the calling thread and throws there if none is found,
		/// then reads the version info on a thread-pool thread. A possibly corrupted device is
		/// reported through `DeviceChanged` instead of the callback, and exceptions on the worker
		/// thread go to `DeviceError`, not to the caller.
		/// </summary>
		public void GetIMEIAsync(Action<DeviceVersion> gotIMEICallBack)
		{
			if(DeviceChanged != null) DeviceChanged(SyncStatus.DetermingUpdates, null, null);

			var connectedDevices = _devMgr.ConnectedUsbDevices();
			if(connectedDevices == null || connectedDevices.Length == 0)
				throw new Exception(inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_NO_DEVICE);

			ThreadPool.QueueUserWorkItem(x =>
				{
					try
					{
						bool possiblyCorrupted;
						DeviceVersion devInfo = GetIMEI(out possiblyCorrupted);
						lastDeviceVersion = devInfo;
						if(possiblyCorrupted)
						{
							DeviceChanged(SyncStatus.PossibleBrickedDevice, null, devInfo);
						}
						else
						{
							gotIMEICallBack(devInfo);
						}
					}
					catch(Exception ex)
					{
						if(DeviceError != null)
						{
							DeviceError(ex);
						}
					}
				});
		}

		/// <summary>
		/// Reads the version info under the shared lock and caches it in `lastDeviceVersion`, which
		/// later batch writes depend on.
		/// </summary>
		public DeviceVersion GetIMEI(out bool possiblyCorrupt)
		{
			lock(_syncLock)
			{
				lastDeviceVersion = _devMgr.GetDeviceVersionInfo(out possiblyCorrupt);
			}
			return lastDeviceVersion;
		}

		/// <summary>
		/// Scans the Settings table rows for the first one whose first field parses as 24 and whose
		/// second field parses as an integer, and returns that second field. A row `24,300` yields
		/// 300. A missing table, an unsupported version, a read error or no matching row all give
		/// null.
		/// </summary>
		public int? GetCurrentTrackingInterval()
		{
			try
			{
				var settingsTable = GetTable(TableNames.Settings);
				using(var strRdr = new StringReader(ReadTable(settingsTable)))
				{
					using(CsvReader row = new CsvReader(strRdr, false))
					{
						while(row.ReadNextRecord())
						{
							try
							{
								int id;
								int intervalVal;
								if(Int32.TryParse(row[0], out id) && id == 24 && Int32.TryParse(row[1], out intervalVal))
								{
									return intervalVal;
								}
							}
							catch(Exception)
							{
								return null;
							}
						}

						return null;
					}
				}
			}
			catch(Exception)
			{
				//suppress exceptions...
			}
			return null;
		}

		public bool DeleteSyncDataTable()
		{
			var table = GetTable(TableNames.SyncData);
			return DeleteAllFromTable(table);
		}

		private int? getTableVersion(TableNames tableName)
		{
			return Locker(() => _devMgr.GetTableVersion(tableName));
		}

		/// <summary>
		/// Resolves the table definition matching the version the device reports. For example, if
		/// the device reports Contacts at version 3 but `Tables` has only versions 1 and 2 of
		/// Contacts, it throws `UnsupportedTableVersion`; if the device reports no version at all,
		/// it throws `TableNotFoundException`.
		/// </summary>
		internal TableInfo GetTable(TableNames tableName)
		{
			var currentVersion = getTableVersion(tableName);
			_log.Debug("Device has \"" + tableName + "\" table at version \"" + currentVersion.GetValueOrDefault() + "\"");

			if(currentVersion == null)
			{
				throw new TableNotFoundException("Device does not have table \"" + tableName + "\"");
			}

			if(!Tables.Any(t => t.Version == currentVersion && t.Name == tableName.ToString()))
			{
				throw new UnsupportedTableVersion(currentVersion, tableName);
			}

			return Tables.First(t => t.Name == tableName.ToString() && t.Version == currentVersion);
		}

		/// <summary>
		/// Builds one CSV row for a contact from the table's column list. The quoted names are
		/// split on commas, a leading ID column is dropped, the literal "1" takes the next column's
		/// place, and each remaining column is filled from a model property of the same name
		/// (spaces ignored), else from an address whose type string equals the column name, else
		/// left empty. For example, columns `"ID","Synced","Name","Email"` give
		/// `1,&lt;Name&gt;,&lt;Email address&gt;`.
		/// </summary>
		private static string GenerateRowForTableVersion(TableInfo table, ContactModel model)
		{
			string[] columns = table.Columns.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(s => s.TrimStart("\"".ToCharArray()).TrimEnd("\"".ToCharArray())).ToArray();

			//ID is always the table's primary key
			if(columns[0] == "ID")
			{
				columns = columns.Skip(1).ToArray();
			}

			var colsToUse = new List<string>();
			colsToUse.Add("1");
			// Skips the column that the literal "1" added above stands in for.
			columns = columns.Skip(1).ToArray();
			foreach(var col in columns)
			{
				// Property names and column names are compared with all spaces removed, so a
				// column named with spaces can still match a property.
				var contactProp = model.GetType().GetProperties().FirstOrDefault(p => p.Name.Trim().Replace(" ", "") == col.Trim().Replace(" ", ""));
				if(contactProp != null)
				{
					var colVal = CsvTools.CsvEncodeString(contactProp.GetValue(model, null));
					colsToUse.Add(colVal);
				}
				else
				{
					var addressPropVal = model.Addresses.FirstOrDefault(adr => Enum.IsDefined(typeof(AddressType), adr.Type) && adr.Type.GetStringValue() == col);
					if(addressPropVal != null)
					{
						colsToUse.Add(CsvTools.CsvEncodeString(addressPropVal.Address));
					}
					else
					{
						colsToUse.Add("");
					}
				}
			}

			return string.Join(",", colsToUse.ToArray());
		}

		
		/// <summary>
		/// Replaces the device's contacts. It first deletes the contact rows whose second field is
		/// "1", then inserts every contact into the Contacts table and its addresses into SyncData.
		/// A failed delete stops the method before anything is inserted.
		/// </summary>
		public bool SyncContacts(ContactsResponseModel model)
		{
			try
			{
				var contactsTable = GetTable(TableNames.Contacts);
				var syncDataTable = GetTable(TableNames.SyncData);
				var commands = new Queue<string>();
				var qAddresses = new Queue<string>();

				if(!deleteTypesFromTable(contactsTable, 1, synced => synced == "1"))
				{
					return false;
				}
				foreach(var contact in model.Contacts)
				{
					commands.Enqueue("i," + GenerateRowForTableVersion(contactsTable, contact) + "\r\n");
					foreach(var contactAddy in contact.Addresses)
					{
						// Addresses with ID 2 are never written to SyncData.
						if(contactAddy.ID == 2)
						{
							continue;
						}
						qAddresses.Enqueue("i," + 1 + "," + contactAddy.ID + ",\"" + CsvTools.EscapeField(contactAddy.Address) + "\"\r\n");
					}
				}

				// The contacts batch is written first; if it fails, the address batch is not
				// attempted and no breadcrumb is written.
				if(!BatchTableWrite(contactsTable, commands) || !BatchTableWrite(syncDataTable, qAddresses))
				{
					return false;
				}
				WriteSyncBreadcrumb();
				return true;
			}
			catch(Exception e)
			{
				handleError(e);
			}
			return false;
		}

		internal void ChangeToAppMode()
		{
			VoidLocker(() => _devMgr.ChangeToAppMode());
		}

		/// <summary>
		/// Reads the whole table, collects the integer IDs in field 0 of rows whose field at
		/// `valueIndex` passes the predicate, and deletes them in one batch of `d,&lt;id&gt;`
		/// commands. Rows whose first field does not parse as an integer are left alone.
		/// </summary>
		private bool deleteTypesFromTable(TableInfo table, int valueIndex, Predicate<string> valuePredicate)
		{
			using(var strRdr = new StringReader(Locker(() => _devMgr.ReadTable(table))))
			{
				using(CsvReader row = new CsvReader(strRdr, false))
				{
					var lsIdstoDelete = new List<int>();
					while(row.ReadNextRecord())
					{
						int outID;
						if(row.FieldCount >= valueIndex && Int32.TryParse(row[0], out outID) && valuePredicate(row[valueIndex]))
						{
							lsIdstoDelete.Add(outID);
						}
					}

					var qDelete = new Queue<string>();
					lsIdstoDelete.ForEach(id => qDelete.Enqueue("d," + id + "\r\n"));
					return BatchTableWrite(table, qDelete);
				}				
			}
		}

		/// <summary>
		/// Sends a single `d,*` command straight through the manager instead of a batch, so it does
		/// not need `lastDeviceVersion`. Any non-null return from the manager counts as an error
		/// message.
		/// </summary>
		public bool DeleteAllFromTable(TableInfo table)
		{
			_log.Debug("Deleting all from \"" + table.Name + "\"");
			string error = Locker(() => _devMgr.WriteTable(table, "d,*\r\n"));
			if(error != null)
			{
				handleError(error);
				return false;
			}
			return true;
		}

		public bool SyncPresets(PresetsResponseModel presets, DateTime? lastModified)
		{
			try
			{
				if(presets == null || presets.Presets == null)
				{
					return true;
				}
				var syncDataTable = GetTable(TableNames.SyncData);
				Queue<String> qCommands = new Queue<string>();
				// Preset slots run from 14 to 16, so at most three non-null presets are written.
				// After the third one, `presetIndex` reaches 17 and the loop breaks; any further
				// presets are ignored.
				int presetIndex = 14;
				foreach(var preset in presets.Presets.Where(preset => preset != null))
				{
					string writePresetsString = Commands.GetPresetWriteString(
						presetIndex,
						String.Join(",", preset.Recipients),
						preset.Message);
					qCommands.Enqueue(writePresetsString);
					presetIndex++;
					if(presetIndex > 16)
					{
						break;
					}
				}
			
				if(!BatchTableWrite(syncDataTable, qCommands))
				{
					return false;
				}
				WriteSyncBreadcrumb();
				// The presets timestamp is written only after a successful batch, and only when
				// the caller supplies one.
				if(lastModified != null) WriteSyncedPresetsTimestamp(lastModified.Value);
				return true;
			}
			catch(Exception e)
			{
				handleError(e);
			}
			return false;
		}

		public bool SyncQuickTexts(QuickTextsResponseModel quickTexts, DateTime? lastModified)
		{
			try
			{
				// No data to sync counts as success, so callers see true without any write to the
				// device.
				if(quickTexts == null || quickTexts.QuickTexts == null)
				{
					return true;
				}
				var syncDataTable = GetTable(TableNames.SyncData);
				Queue<String> qCommands = new Queue<string>();
				foreach(var qt in quickTexts.QuickTexts.Where(qt => qt != null))
				{
					// Each quick text becomes a SyncData row with 2 in the first field, its ID,
					// and its text quoted with CSV escaping.
					qCommands.Enqueue("i," + 2 + "," + qt.ID + ",\"" + CsvTools.EscapeField(qt.Text) + "\"\r\n");
				}

				if(!BatchTableWrite(syncDataTable, qCommands))
				{
					return false;
				}
				WriteSyncBreadcrumb();
				if(lastModified != null) WriteSyncedQuickTextsTimeStamp(lastModified.Value);
				return true;
			}
			catch(Exception e)
			{
				handleError(e);
			}
			return false;
		}

		/// <summary>
		/// Writes the current UTC time as Unix seconds into Settings row 73. The result of the
		/// batch write is not checked, and exceptions are only logged, so callers never see a
		/// failure.
		/// </summary>
		public void WriteTimeStamp()
		{
			try
			{
				var settingTable = GetTable(TableNames.Settings);
				Queue<String> qCommands = new Queue<string>();
				qCommands.Enqueue(string.Format("i,{0},{1}", 73, GetUnixTime(DateTime.UtcNow)));
				BatchTableWrite(settingTable, qCommands);
				_log.Debug($"Wrote TimeStamp");
			}
			catch(Exception e)
			{
				_log.Error("TimeStamp write failed", e);
			}
		}

		public void WriteSyncedQuickTextsTimeStamp(DateTime lastModified)
		{
			try
			{
				var settingTable = GetTable(TableNames.Settings);
				Queue<String> qCommands = new Queue<string>();
				// Row 89 of Settings receives the quick-texts modification time in Unix seconds;
				// as with the other timestamp writers, failures are only logged.
				qCommands.Enqueue(string.Format("i,{0},{1}", 89, GetUnixTime(lastModified)));
				BatchTableWrite(settingTable, qCommands);
				_log.Debug($"Wrote eSyncedQuickTextsTimestamp");
			}
			catch(Exception e)
			{
				_log.Error("eSyncedQuickTextsTimestamp write failed", e);
			}
		}

		public void WriteSyncedPresetsTimestamp(DateTime lastModified)
		{
			try
			{
				var settingTable = GetTable(TableNames.Settings);
				Queue<String> qCommands = new Queue<string>();
				qCommands.Enqueue(string.Format("i,{0},{1}", 97, GetUnixTime(lastModified)));
				BatchTableWrite(settingTable, qCommands);
				_log.Debug($"Wrote eSyncedPresetsTimestamp");
			}
			catch(Exception e)
			{
				_log.Error("eSyncedPresetsTimestamp write failed", e);
			}
		}

		/// <summary>
		/// Inserts a fixed marker row into SyncData after a successful sync. Errors are logged and
		/// not rethrown, so the caller's sync still returns true.
		/// </summary>
		private void WriteSyncBreadcrumb()
		{
			try
			{
				var syncDataTable = GetTable(TableNames.SyncData);
				Queue<String> qCommands = new Queue<string>();
				qCommands.Enqueue("i,4,0,\"sbc\"\r\n");
				BatchTableWrite(syncDataTable, qCommands);
				_log.Debug($"Wrote SyncBreadCrumb");
			}
			catch(Exception e)
			{
				_log.Error("SyncBreadCrumb write failed", e);
			}
		}
		
		/// <summary>
		/// Runs each server-supplied command as one or more device scripts. A failing command is
		/// reported through `DeviceError` and the loop continues with the next command. Only
		/// commands that finish every sub-command are marked Completed, and the method returns
		/// false if any command failed.
		/// </summary>
		public bool ExecuteDeviceCommands(DeviceCommandsResponseModel commands)
		{
			var succeeded = true;
			foreach(var command in commands.DeviceCommands)
			{
				try
				{
					var deviceData = Encoding.UTF8.GetString(command.DeviceData);
					var commandData = new List<string>();

					//escape fields
					if(deviceData.Length > 2 && deviceData.Contains('"'))
					{
						// Tracks whether the scan is inside a quoted field, so a `\r\r` inside
						// quotes stays part of the field instead of splitting the command.
						var inEscapedField = false;
						var lastNewLine = 0;

						for(int i = 0; i < deviceData.Length; i++)
						{
							var currFieldChar = deviceData[i];
							if(currFieldChar == '"')
							{
								//inside a quoted field, a doubled quote is an escaped quote and keeps the field open
								if(inEscapedField && i < deviceData.Length - 1 && deviceData[i + 1] == '"')
								{
									i++;
									continue;
								}
								inEscapedField = !inEscapedField;
							}
							else if(i < deviceData.Length - 1 && currFieldChar == '\r' && deviceData[i + 1] == '\r' && !inEscapedField)
							{
								// Takes the text from the previous split point up to here.
								// `TrimStart` removes the leading `\r\r` left in each segment
								// after the first, because `lastNewLine` points at the separator
								// itself. For example, `a\r\r"b\r\rc"` splits only once, into `a`
								// and `"b\r\rc"`.
								commandData.Add(deviceData.Substring(lastNewLine, i - lastNewLine).TrimStart('\r'));
								lastNewLine = i;
							}
						}
						// The tail after the last separator is kept only if it is more than two
						// characters longer than that separator's position, which drops a bare
						// trailing `\r\r`.
						if(lastNewLine < deviceData.Length - 2)
						{
							commandData.Add(deviceData.Substring(lastNewLine, deviceData.Length - lastNewLine).Trim('\r'));
						}
					}
					else
					{
						// Without quotes there is nothing to protect, so a plain split on `\r\r`
						// is enough, and empty pieces are dropped.
						foreach(var subCommand in deviceData.Split(new string[] { "\r\r" }, StringSplitOptions.RemoveEmptyEntries))
						{
							commandData.Add(subCommand.Trim('\r'));
						}
					}

					foreach(var subCommand in commandData)
					{
						// Each sub-command is sent terminated by exactly one `\r`, which is
						// appended only when it is missing. A script of 1999 encoded bytes or more
						// (terminator included) is rejected before anything is written for it.
						var subbytes = Encoding.UTF8.GetBytes(subCommand.EndsWith("\r") ? subCommand : subCommand + '\r');
						if(subbytes.Length > 1999)
						{
							succeeded = false;
							_log.Error("SubCommand of device command is longer than MaxScriptLengt, TransactionID: " + command.TransactionId);
							throw new Exception("Bad Device Command");
						}
						var error = Locker(() => _devMgr.WriteTableBytes(subbytes));
						if(!String.IsNullOrEmpty(error))
						{
							succeeded = false;
							command.StatusCode = DeviceCommandStatusCode.Cancelled;
							command.ErrorMsg = error;
							_log.Error("Failed to write Device Command, TransactionID: " + command.TransactionId);
							throw new Exception("Error writing device command");
						}
					}                  
					command.StatusCode = DeviceCommandStatusCode.Completed;
				}
				catch(Exception e)
				{
					// Throwing inside the loop sends control here, so the remaining sub-commands
					// of this command are skipped, while later commands still run.
					_log.Error("Failed to write Device Command", e);
					handleError(e);
				}
			}
			return succeeded;
		}

		/// <summary>
		/// Holds the shared lock for the whole download and flash, so no other device call can
		/// interleave. Exceptions from the download or the write are not caught here and reach the
		/// caller once the finally block has run.
		/// </summary>
		public bool InstallFirmware(FirmewareResponseModel firmware, bool inBootLoaderAlready = false)
		{
			lock(_syncLock)
			{
				try
				{
					byte[] firmwareBytes;
					using(WebClient webClient = new WebClient())
					{
						webClient.DownloadProgressChanged += (sender, e) =>
						{
							_log.Debug("Download " + e.ProgressPercentage + "%");
						};
						_log.Debug("Beginning download of \"" + firmware.URL + "\"");
						firmwareBytes = webClient.DownloadData(firmware.URL);
					}
					_log.Debug("Finished download.");

					// A checksum mismatch returns false before any byte is sent to the device.
					if(!ChecksumValid(firmware, firmwareBytes)) return false;


					// From here on, connect and disconnect notifications from the manager are
					// suppressed until the finally block below.
					_ignoreEvents = true;
					double stepCount = 0d;
					double totalStepCount = 0d;
					int lastPercent = -1;
					// The first callback stores the total step count. The second reports
					// preparation progress. The third reports install progress, and both progress
					// callbacks share `stepCount`, so percentages are measured against one total.
					var isSuccessful = _devMgr.WriteFirmware(firmwareBytes, inBootLoaderAlready, firmware.VersionMajor,
						(totalSteps => Interlocked.Exchange(ref totalStepCount, totalSteps)),
						() => DeviceChanged(SyncStatus.PreparingFirmware, Localizer.GetPercent((int)(++stepCount / totalStepCount * 100d), 0), null),
						() =>
						{
							// Progress is raised only when the whole percentage changes. For
							// example, with 400 steps, steps 5 to 8 all map to 1%, so only one
							// update is raised.
							int progressPercentage = (int)(++stepCount / totalStepCount * 100d);
							if(progressPercentage == lastPercent)
							{
								return;
							}
							else
							{
								lastPercent = progressPercentage;
							}

							// Because both callbacks increment `stepCount`, the ratio can go past
							// 100 and is capped here.
							if(progressPercentage > 100)
							{
								progressPercentage = 100;
							}

							DeviceChanged(SyncStatus.InstallProgressUpdate, firmware.Name, Localizer.GetPercent(progressPercentage, 0));
						});

					if(!isSuccessful)
					{
						handleError("Writing new firmware failed.");
						return false;
					}
					return true;
				}
				finally
				{
					// Runs whether the method returns or throws, so event suppression cannot
					// outlive the install.
					_ignoreEvents = false;
				}
			}
		}

		/// <summary>
		///   This method checks the checksum locally.
		/// </summary>
		private bool ChecksumValid(FirmewareResponseModel firmware, byte[] firmwareBytes)
		{
			try
			{
				if(firmware.CheckSum != CalculateChecksum(firmwareBytes))
				{
					handleError("Checksum for firmware does not match. Error downloading file?");
					return false;
				}
				return true;
			}
			catch(TargetInvocationException e)
			{
				_log.Warn("Failed to checksum file, Possibly government computer?", e);
				return true;
			}
		}



		/// <summary>
		///   Takes a byte array and calculates the MD5 checksum
		/// </summary>
		/// <param name="byteToCalculate">
		///   Byte array to calculate the MD5 value from. This will be the image of a file so that we can compare with a MD5 on a server to ensure the file is correct
		/// </param>
		/// <returns>Returns a string that is the MD5 checksum as lowercase hex</returns>
		private string CalculateChecksum(byte[] byteToCalculate)
		{
			using(MD5 md5Hash = System.Security.Cryptography.MD5.Create())
			{
				return BitConverter.ToString(md5Hash.ComputeHash(byteToCalculate)).Replace("-", "").ToLower();
			}
		}

		/// <summary>
		/// Rejects the write unless version info has been read first. Any failure, including that
		/// check, is wrapped in an `IOException` naming the table, sent to `DeviceError`, and
		/// turned into false.
		/// </summary>
		internal bool BatchTableWrite(TableInfo table, Queue<String> commands)
		{
			try
			{
				if(lastDeviceVersion == null)
				{
					throw new Exception("Null device version info...");
				}
				VoidLocker(() => _devMgr.BatchWriteTable(table, commands, lastDeviceVersion));
				return true;
			}
			catch(Exception e)
			{
				handleError(new IOException("Error writing to '" + table.Name + "' table: " + e));
				return false;
			}
		}
		private void handleError(string err)
		{
			if(DeviceError != null)
			{
				DeviceError(new Exception(err));
			}
		}
		private void handleError(Exception ex)
		{
			if(DeviceError != null)
			{
				DeviceError(ex);
			}
		}
		/// <summary>
		/// Whole seconds since the Unix epoch; the cast drops any fractional part.
		/// </summary>
		private static long GetUnixTime(DateTime utcTime)
		{
			return (long)(utcTime - new DateTime(1970, 1, 1)).TotalSeconds;
		}
		
		/// <summary>
		/// Empty or whitespace input gives an empty string; otherwise the value is parsed
		/// culture-invariantly, moved to UTC and formatted in the same pattern that `ParseDate`
		/// reads.
		/// </summary>
		public static string ToDeviceUtcString(string dateTime)
		{
			if(String.IsNullOrWhiteSpace(dateTime)) return "";
			return DateTime.Parse(dateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ");
		}

		/// <summary>
		/// Empty input maps to the Unix epoch at zero offset rather than throwing, while
		/// `ParseNullableDate` returns null for the same case.
		/// </summary>
		internal static DateTimeOffset ParseDate(string date)
		{
			if(String.IsNullOrWhiteSpace(date)) return new DateTimeOffset(1970, 1, 1, 0, 0, 0, 0, new TimeSpan());
			return DateTimeOffset.ParseExact(date, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
		}

		internal static DateTimeOffset? ParseNullableDate(string date)
		{
			if(String.IsNullOrWhiteSpace(date)) return null;
			return DateTimeOffset.ParseExact(date, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
		}

		/// <summary>
		/// Both bounds are inclusive; a table the device does not report counts as unsupported
		/// rather than throwing.
		/// </summary>
		internal bool TableIsSupported(TableNames table, int smallestSupportedVersion, int largestSupportedVersion)
		{
			int? ver = getTableVersion(table);
			if(ver == null)
			{
				_log.Debug(table + " table is not present.");
				return false;
			}
			else if(ver < smallestSupportedVersion || ver > largestSupportedVersion)
			{
				_log.Debug(String.Format(table + " table version {0} is not supported.", ver));
				return false;
			}
			return true;
		}

		internal static void ValidateTableVersion(TableInfo tableInfo, byte minSupportedVersion, byte maxSupportedVersion)
		{
			if (tableInfo.Version < minSupportedVersion ||
			    tableInfo.Version > maxSupportedVersion)
			{
				// If the name is not a `TableNames` member, `TryParse` leaves the enum's default
				// value, and that default is what the exception message shows.
				Enum.TryParse(tableInfo.Name, out TableNames tableName);
				throw new UnsupportedTableVersion(tableInfo.Version, tableName);
			}
		}

		internal string ReadTable(TableInfo tableInfo)
		{
			return Locker(() => _devMgr.ReadTable(tableInfo));
		}

		internal void DiscardReadData()
		{
			if(_devMgr != null)
			{
				VoidLocker(() => _devMgr.DiscardReadData());
			}            
		}

		internal void ApplyDefaultSettings()
		{
			VoidLocker(() => _devMgr.ApplyDefaultSettings());
		}

		/// <summary>
		/// Event raising is off while the device restarts, and the finally block turns it back on
		/// even if the restart throws.
		/// </summary>
		public void Restart()
		{
			VoidLocker(() =>
			{
				try
				{
					_devMgr.RaiseEvents = false;
					_devMgr.Restart();
				}
				finally
				{
					_devMgr.RaiseEvents = true;
				}
			});
		}

		public string GetEventLog()
		{
			var eventLogTable = GetTable(TableNames.EventLog);
			return Locker(() => _devMgr.ReadTable(eventLogTable));
		}

		public void EnableMassStorageMode()
		{
			VoidLocker(() => _devMgr.EnableMassStorageMode());
		}

		public void EjectDrive(DriveInfo driveName, IMassStorageManager diskManager)
		{
			VoidLocker(() => _devMgr.EjectDrive(driveName, diskManager));
		}

		/// <summary>
		/// Runs the action under the shared lock; `Locker` does the same for calls that return a
		/// value.
		/// </summary>
		private void VoidLocker(Action a)
		{
			lock(_syncLock)
			{
				a();
			}
		}
		private T Locker<T>(Func<T> f)
		{
			lock(_syncLock)
			{
				return f();
			}
		}
		/// <summary>
		///   Possible steps of the syncing process.
		/// </summary>
		public enum DeviceSyncState
		{
			NotConnected = 0,
			Connected,
			DetermingUpdates,
			UpdateAvailable,
			SyncNeeded,
			InstallingFirmware,
			Syncing,
			Complete
		}
	}


	/// <summary>
	/// Plain holder for one step of a sync task, with the action to run and optional data for it.
	/// </summary>
	public class SyncTaskStep
	{
		public SyncStep Step { get; set; }
		public Boolean RequiresAssignedDevice { get; set; }
		public Action ExecuteStep { get; set; }
		public Object Data { get; set; }
	}
}
