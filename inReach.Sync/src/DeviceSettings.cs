/*
 * Keeps an in-memory copy of the device's settings table, keyed by integer setting number, and
 * pushes changes from a SettingsModel back to the device. GetSetting and SyncSettings fill the
 * copy lazily, and RefreshSettings fills it on demand. SyncSettings handles a change to setting 16
 * first, because that change applies device defaults and re-reads the table. It then queues every
 * other numeric setting as an insert or remove command and sends them in one batch write.
 */
using static Common.Devices.Sync.inReachSE;
using LumenWorks.Framework.IO.Csv;
using SyncRestClient.Models;
using System;
using System.Collections.Generic;
using System.Text;

namespace inReach.Sync
{
    public class DeviceSettings
    {
        /// <summary>
        /// Cache keyed by setting number; an empty dictionary is treated as not yet loaded.
        /// </summary>
        private readonly Dictionary<int, DeviceSetting> _internalSettings = new Dictionary<int, DeviceSetting>();
        /// <summary>
        /// Model keys are strings, so the device type key is kept both as this string and as
        /// DEVICE_TYPE_FIELD_INT.
        /// </summary>
        private const string DEVICE_TYPE_FIELD = "16";
        private readonly SyncDevice _device;
        private readonly TableInfo _table;

        public class DeviceSetting
        {
            public int Key { get; set; }
            public string CurrentValue { get; set; }
            public string DefaultValue { get; set; }
        }

        public DeviceSettings(SyncDevice device)
        {
            _device = device;

            // Device errors are stored in LastException instead of thrown here; SyncSettings
            // clears it before the device type change and its batch.
            _device.DeviceError += _device_DeviceError;

            _table = _device.GetTable(TableNames.Settings);
        }

        public Exception LastException { get; private set; }
        void _device_DeviceError(Exception ex)
        {
            LastException = ex;
        }

        private const int DEVICE_TYPE_FIELD_INT = 16;
        private const int ACTIVATION_PENDING = 1192;
        public const int DEVICE_FREEFORM_ADDRESS_CODE = 2;//This value is persisted in too many places to ever change it - either in code or in the device - so lets leave it be and set it here.

        public void RefreshSettings()
        {
            // The cache is cleared first so settings no longer on the device drop out of it.
            _internalSettings.Clear();
            var reader = new CsvReader(new System.IO.StringReader(_device.ReadTable(_table)), false);
            // Short rows get empty strings for missing fields instead of throwing.
            reader.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;
            int key;
            string curVal = "";
            string defVal = "";
            while (reader.ReadNextRecord())
            {
                // Rows whose first field is not an integer are skipped, and a repeated key keeps
                // its last row.
                if (int.TryParse(reader[0], out key))
                {
                    curVal = reader.FieldCount > 1 ? reader[1] : "";
                    defVal = reader.FieldCount > 2 ? reader[2] : "";
                    _internalSettings[key] = new DeviceSetting { Key = key, CurrentValue = curVal, DefaultValue = defVal };
                }
            }
        }

        public DeviceSetting GetSetting(int settingKey)
        {
            // Loads lazily; if the table is empty the cache stays empty, so every call reads the
            // device again.
            if (_internalSettings.Count == 0)
            {
                RefreshSettings();
            }
            DeviceSetting setting = null;
            if (!_internalSettings.TryGetValue(settingKey, out setting))
            {
                return null;
            }
            return setting;
        }

        /// <summary>
        /// Install writes key, quoted current value and quoted default only when the default is
        /// non-blank. Remove writes only the key. Values are quoted, with any quotes inside them
        /// doubled.
        /// </summary>
        internal void SerializeSettingToString(Queue<string> qSettings, DeviceSetting setting, SettingAction action)
        {
            StringBuilder sb = new StringBuilder();
            switch (action)
            {
                case SettingAction.Install:
                    sb.AppendFormat("i,{0},\"{1}\"", setting.Key, CsvTools.EscapeField(setting.CurrentValue));
                    if (!string.IsNullOrWhiteSpace(setting.DefaultValue))
                    {
                        sb.AppendFormat(",\"{0}\"", CsvTools.EscapeField(setting.DefaultValue));
                    }
                    break;
                case SettingAction.Remove:
                    sb.AppendFormat("d,{0}", setting.Key, setting.CurrentValue);
                    break;
            }
            sb.Append("\r\n");
            qSettings.Enqueue(sb.ToString());
        }

        internal enum SettingAction
        {
            Install = 0,
            Remove = 1
        }

        public void SyncSettings(SettingsModel settingsModel)
        {
            // Loading here gives HasDeviceTypeChange device values to compare against.
            if (_internalSettings.Count == 0)
            {
                RefreshSettings();
            }
            LastException = null;
            bool isDeviceTypeChange = HasDeviceTypeChange(settingsModel);
            // The device type is written and defaults are applied before the loop, so the model's
            // other values are written after the defaults.
            if (isDeviceTypeChange)
            {
                ChangeDeviceType(settingsModel);
            }

            Queue<string> qSettings = new Queue<string>();
            DeviceSetting setting;
            SettingAction action;
            int settingKey;
            foreach (var kv in settingsModel.Settings)
            {
                // Every entry starts as an insert; keys that are not integers are skipped and
                // never written.
                action = SettingAction.Install;
                //But since our collection is<T:var object> we need to ensure we're dealing with what the device expects
                if (int.TryParse(kv.Key, out settingKey))
                {
                    if (kv.Key == DEVICE_TYPE_FIELD) continue;// skip Device Type, it was handled first.
                    // Reusing the cached object keeps its DefaultValue, which is written back
                    // alongside the new current value.
                    setting = GetSetting(settingKey);
                    if (setting == null)
                    {
                        setting = new DeviceSetting();
                        setting.Key = settingKey;
                        setting.CurrentValue = kv.Value;
                    }
                    else
                    {
                        setting.CurrentValue = kv.Value;
                    }
                    if (settingKey == 760)//Synchronization warning - this should alway be false - keep it that way
                    {
                        // Copying the value into DefaultValue makes the insert also write it as
                        // the default, unless it is blank.
                        setting.DefaultValue = kv.Value;
                    }

                    //Settings 35 & 43 are the two by which you can opt out of email and SMS distribution of your pin address & SOS email.
                    if (settingKey == 35 || settingKey == 43)
                    {
                        // For these two keys a blank value turns into a delete of the setting
                        // instead of an insert of an empty value.
                        if (string.IsNullOrWhiteSpace(kv.Value))
                        {
                            action = SettingAction.Remove;
                        }
                    }

                    // The cache is updated before the batch is written, so it holds the requested
                    // values even if the write fails.
                    _internalSettings[setting.Key] = setting;
                    SerializeSettingToString(qSettings, setting, action);
                }
            }
            _device.BatchTableWrite(_table, qSettings);
        }

        private void ChangeDeviceType(SettingsModel settingsModel)
        {
            // The raw model value is written without the quoting used by SerializeSettingToString.
            string deviceTypeValue = "i," + DEVICE_TYPE_FIELD_INT + "," + settingsModel.Settings[DEVICE_TYPE_FIELD];
            WriteSingleCommand(deviceTypeValue);
            _device.ApplyDefaultSettings();
            // Re-reading after defaults are applied replaces the cache, so later lookups see the
            // device's new values.
            RefreshSettings();
        }

        public bool IsActivationPending()
        {
            var setting = GetSetting(ACTIVATION_PENDING);
            if (setting == null) { return false; }
            // Only the exact string 1 counts as pending.
            return setting.CurrentValue == "1";
        }

        public void ClearActivationPending()
        {
            // Deletes the setting on the device but leaves the cache as it is, so
            // IsActivationPending keeps its old answer until RefreshSettings runs.
            string command = "d," + ACTIVATION_PENDING;
            WriteSingleCommand(command);
        }

        private void WriteSingleCommand(string command)
        {
            TableInfo table = _device.GetTable(TableNames.Settings);
            _device.BatchTableWrite(table, new Queue<string>(new string[] { command }));
        }

        private bool HasDeviceTypeChange(SettingsModel settingsModel)
        {
            // Returns false when either side lacks the setting. The comparison is an exact string
            // match, so 5 and 05 count as different.
            if (!settingsModel.Settings.ContainsKey(DEVICE_TYPE_FIELD)) { return false; }
            if (!_internalSettings.ContainsKey(DEVICE_TYPE_FIELD_INT)) { return false; }
            return (settingsModel.Settings[DEVICE_TYPE_FIELD] != _internalSettings[DEVICE_TYPE_FIELD_INT].CurrentValue);
        }

    }
}
