/*
 * Login details that LoginWindow returns for the credentials callback.
 */
namespace SyncDesk.Wpf
{
    public class Credentials
    {
        public string User { get; set; }
        public string Password { get; set; }
        public bool Save { get; internal set; }
    }
}
