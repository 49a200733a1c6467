/*
 * Declares the parameterless callback raised when a device's IMEI must be requested.
 */
using SyncRestClient.Models;
namespace inReach.Sync.UI
{
    public delegate void AskForIMEI();
}
