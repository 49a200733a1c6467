/*
 * Carries the insertCount that the tracks endpoint returns, which InsertTracks writes to the log.
 */
namespace SyncRestClient.Models
{
    public struct InsertTrackResponse
    {
        public int insertCount { get; set; }
    }
}
