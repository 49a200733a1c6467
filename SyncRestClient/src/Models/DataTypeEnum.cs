/*
 * Gives seven data kinds the fixed numbers 0 to 6, with Contacts as the default.
 */
namespace SyncRestClient.Models
{
    public enum DataTypeEnum
    {
        Contacts = 0,
        QuickTexts = 1,
        Presets = 2,
        Waypoints = 3,
        Routes = 4,
        DeviceCommands = 5,
        Social = 6
    }
}
