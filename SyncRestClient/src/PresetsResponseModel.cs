/*
 * Wraps the preset message list returned by GetPresets.
 */
using System.Collections.Generic;

namespace SyncRestClient
{
    public class PresetsResponseModel
    {
        public IEnumerable<PresetMessageModel> Presets { get; set; }
    }
}
