/*
 * Describes the device sync state returned by GetDeviceSync: whether the device has synced, when
 * it last synced, and a per-data-type last-modified time.
 */
using System;
using System.Collections.Generic;

namespace SyncRestClient.Models
{
    public class DataTypeSyncHighwater
    {
        public DataTypeEnum DataType { get; set; }
        /// <summary>
        /// Null when the server gives no modification time for this data type.
        /// </summary>
        public DateTime? LastModified { get; set; }
    }

    public class DeviceSync
    {
        public bool Synced { get; set; }
        public DateTime LastSynced { get; set; }
        public List<DataTypeSyncHighwater> SyncData { get; set; }
    }
}
