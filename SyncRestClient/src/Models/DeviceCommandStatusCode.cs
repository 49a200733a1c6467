/*
 * Fixed numbers for device command states, with NoResponse as the default 0.
 */
namespace SyncRestClient.Models
{
    public enum DeviceCommandStatusCode
    {
        NoResponse = 0,
        Acked = 1,
        Nacked = 2,
        Completed = 3,
        Cancelled = 4,
        WaitingForAck = 5
    }
}
