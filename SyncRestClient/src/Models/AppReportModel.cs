/*
 * Holds an application report that SubmitAppReport posts to the server. It carries app, platform
 * and device details, optional firmware version parts, an error flag with exception text, and a
 * log file. The nullable fields stay null in the JSON body when they are not set.
 */
using System;

namespace SyncRestClient.Models
{
    public class AppReportModel
    {
        public long? ID { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string Platform { get; set; }
        public string OSVersion { get; set; }
        public long? IMEI { get; set; }
        public bool ContainsFirmwareInformation { get; set; }
        public int? FirmwareMajor { get; set; }
        public int? FirmwareMinor { get; set; }
        public int? FirmwareRevision { get; set; }
        public string DeviceVersion { get; set; }
        public string EmailAddress { get; set; }
        public bool IsErrorReport { get; set; }
        public string ExceptionMessage { get; set; }
        public string ExceptionStackTrace { get; set; }
        public string Logfile { get; set; }
        public DateTimeOffset? TimeOfReport { get; set; }
    }
}
