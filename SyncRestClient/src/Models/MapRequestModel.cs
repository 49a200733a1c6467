/*
 * Request body that holds only a device IMEI, under the JSON key "imei".
 */
namespace SyncRestClient.Models
{
    public class MapRequestModel
    {
        public long imei { get; set; }
    }
}
