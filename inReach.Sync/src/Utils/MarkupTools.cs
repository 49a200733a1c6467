/*
 * Escapes < and > as HTML entities, turning null into an empty string; & is left unchanged.
 */
namespace inReach.Sync.Utils
{
    public static class MarkupTools
    {
        public static string makeSafe(string message)
        {
            message = message ?? "";

            message = message.Replace(">", "&gt;");
            message = message.Replace("<", "&lt;");

            return message;
        }
    }
}
