/*
 * Describes one waypoint: sync id and status, device visibility, icon, name, decimal coordinates
 * and dates kept as strings.
 */
namespace SyncRestClient.Models
{
    public class Waypoint
    {
        public enum SyncStatusEnum : int
        {
            Synchronized = 0,
            SymbolNotSynced = 1,
            LocationNotSynced = 2,
            LabelNotSynced = 3,
            /// <summary>
            /// Unsynchronized is 7, while the other states run from 0 to 3.
            /// </summary>
            Unsynchronized = 7
        }

        public int SyncId { get; set; }
        public SyncStatusEnum SyncStatus { get; set; }
        public bool HiddenOnDevice { get; set; }
        public int IconIndex { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Decimal keeps base-ten digits exactly, so a value such as 45.1 has no binary rounding.
        /// </summary>
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public string CreateDate { get; set; }
        public string ModifiedDate { get; set; }
    }
}
