/*
 * Holds one device command from the plans endpoint: an optional transaction ID, a status code, a
 * raw data payload and an error message.
 */
using System;

namespace SyncRestClient.Models
{
    public class DeviceCommandsModel
    {
        public Int32? TransactionId { get; set; }
        public DeviceCommandStatusCode StatusCode { get; set; }
        public byte[] DeviceData { get; set; }
        public string ErrorMsg { get; set; }
    }
}
