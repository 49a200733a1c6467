/*
 * Holds the newest track point time as text, which GetNewestTrackPointTime parses.
 */
namespace SyncRestClient.Models
{
    public class NewestTrackPointTime
    {
        public string Date { get; set; }
    }
}
