/*
 * Wraps a string-to-string settings dictionary that is serialized with a custom Json.NET
 * converter.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SyncRestClient.Models
{
    public class SettingsModel
    {
        private Dictionary<string, string> _settings;

        [JsonConverter(typeof(StringDictionaryConverter))]
        public Dictionary<string, string> Settings
        {
            // While unset, each read returns a new empty dictionary that is not stored, so entries
            // added to it are lost.
            get { return _settings ?? new Dictionary<string, string>(); }
            set { _settings = value; }
        }
    }
}
