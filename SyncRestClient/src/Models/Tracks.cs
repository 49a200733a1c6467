/*
 * Carries a device IMEI, a table version and track block strings in a getter that does not return
 * null.
 */
namespace SyncRestClient.Models
{
    public class Tracks
    {
        private string[] _trackBlocks;

        public long imei { get; set; }
        public int tableVersion { get; set; }
        public string[] trackBlocks
        {
            get
            {
                // While unset, each read returns a new empty array that is not stored.
                return _trackBlocks ?? new string[0];
            }
            set
            {
                _trackBlocks = value;
            }
        }
    }
}
