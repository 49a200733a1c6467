/*
 * Starts the tool by running the localizer once; command-line arguments are ignored.
 */
namespace OsxInstallLocalizer
{
    class MainClass
    {
        public static void Main(string[] args)
        {
            Localizer.Run();
        }
    }
}
