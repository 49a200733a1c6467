/*
 * Holds one route that UpdateRoutes exchanges with the server. The dates and track blocks are kept
 * as strings, and there are IDs plus a flag for deletion on the device.
 */
namespace SyncRestClient.Models
{
    public class Route
    {
        /// <summary>
        /// Public index constants. Nothing in this class reads them.
        /// </summary>
        public const int LAT_INDEX = 0;
        public const int LON_INDEX = 1;

        public string Label { get; set; }
        public string ColorHex { get; set; }
        public string BorderColorHex { get; set; }
        public string CreatedDate { get; set; }
        public string ModifiedDate { get; set; }
        public string TrackBlocks { get; set; }
        public int SyncId { get; set; }
        public bool DeletedOnDevice { get; set; }
        public int TrackId { get; set; }
    }
}
