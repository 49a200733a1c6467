namespace SyncDesk.Wpf
{
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Base for those Static App Resources and utilities that don't really have anywhere else to go.
    /// </summary>
    public class ApplicationResources
    {
        /// <summary>
        /// Retrieval of an application image resource; null if no application is running or the key is missing
        /// </summary>
        public static ImageSource GetImageFromResource(string name)
        {
            // Returns null when there is no running application, for example in a designer or test
            // host.
            if (Application.Current == null)
            {
                return null;
            }

            // The cast throws if the resource is some other ImageSource type.
            return (BitmapImage)Application.Current.Resources[name];
        }
    }
}
