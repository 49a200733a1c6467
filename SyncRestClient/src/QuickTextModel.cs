/*
 * Holds one quick text entry: an ID and its message text.
 */
namespace SyncRestClient
{
    public class QuickTextModel
    {
        public int ID { get; set; }

        public string Text { get; set; }
    }
}
