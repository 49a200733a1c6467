/*
 * Models the map list returned by GetMapUrls and GetPreloadMapUrls: packages, each with files to
 * download. Lowercase property names match the JSON keys. The JsonIgnore members are computed
 * locally and never read from or written to JSON.
 */
using Newtonsoft.Json;
using System.IO;

namespace SyncRestClient.Models
{
    public class AvailableMapResponse
    {
        public MapPackage[] packages { get; set; }
    }

    public class MapPackage
    {
        public MapFile[] files { get; set; }
        public string name { get; set; }
        public int version { get; set; }
        public string type { get; set; }
        public string package_id { get; set; }

        /// <summary>
        /// Builds the relative path type/package_id/version with the platform separator. For
        /// example, type "topo", package_id "p1" and version 3 give "topo/p1/3" on a
        /// slash-separated system.
        /// </summary>
        [JsonIgnore]
        public string SyncFilePath {
            get
            {
                return Path.Combine(type, package_id, version.ToString());
            }
        }

        [JsonIgnore]
        public string SyncFilePathTemp
        {
            get
            {
                return Path.Combine(type, package_id, @"_" + version);
            }
        }
        
        [JsonIgnore]
        public string SyncPackageDirectory
        {
            get
            {
                return Path.Combine(type, package_id);
            }
        }
        [JsonIgnore]
        public string TargetDirectory { get; set; }
    }

    public class MapFile
    {
        public string url { get; set; }
        public long size { get; set; }
        public string md5_hash { get; set; }
        public string name { get; set; }
    }
}
