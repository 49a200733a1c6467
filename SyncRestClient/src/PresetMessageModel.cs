/*
 * Holds one preset message: an ID, recipients, text, and flags for which channels it also goes to.
 */
namespace SyncRestClient
{
    public class PresetMessageModel
    {
        public int ID { get; set; }

        public string[] Recipients { get; set; }

        public string Message { get; set; }

        public bool Facebook { get; set; }

        public bool Twitter { get; set; }

        public bool MapShare { get; set; }
    }
}
