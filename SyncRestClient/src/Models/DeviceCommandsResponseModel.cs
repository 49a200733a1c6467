/*
 * Wraps the device command list. GetDeviceCommands returns it, and AcknowledgeDeviceCommands posts
 * it back.
 */
using System.Collections.Generic;

namespace SyncRestClient.Models
{
    public class DeviceCommandsResponseModel
    {
        public IEnumerable<DeviceCommandsModel> DeviceCommands { get; set; }
    }
}
