/*
 * Describes one released application build as the server returns it, with a name, platform,
 * version parts, update time, location, and active and required flags. The Version property turns
 * the three version integers into a four-part System.Version by splitting the revision number.
 */
using System;
using System.Text;

namespace SyncRestClient
{
    public class ApplicationInfo
    {
        /// <summary>
        /// Cache for the Version property. It is filled on the first read and never reset, so later
        /// changes to VersionMajor, VersionMinor or VersionRev do not show in Version.
        /// </summary>
        private Version _ver = null;
        public string Name { get; set; }

        public string Platform { get; set; }

        public int VersionMajor { get; set; }

        public int VersionMinor { get; set; }

        public int VersionRev { get; set; }

        public DateTime LastUpdate { get; set; }

        public string Location { get; set; }

        public bool Active { get; set; }

        public bool Required { get; set; }

        public Version Version
        {
            get
            {
                if (_ver == null)
                {
                    // The revision is padded to eight digits and split into two four-digit halves.
                    // For example, 1230045 becomes "01230045", which gives service version 123 and
                    // build version 45, so Version is major.minor.123.45.
                    string paddedRevision = VersionRev.ToString().PadLeft(8, '0');

                    string sv = paddedRevision.Substring(0, 4);
                    string bv = paddedRevision.Substring(4);

                    int serviceVer = int.Parse(sv);
                    int buildVer = int.Parse(bv);

                    _ver = new Version(VersionMajor, VersionMinor, serviceVer, buildVer);
                }
                return _ver;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApplicationInfo");
            // Prints the raw VersionRev number, not the split service and build parts used by
            // Version.
            sb.AppendFormat("Version: {0}.{1}.{2}\r\n", VersionMajor, VersionMinor, VersionRev);
            sb.AppendFormat("Active: {0}\r\n", Active);

            return sb.ToString();
        }

        public ApplicationInfo()
        {
        }

        public ApplicationInfo(string name, string plat, int maj, int min, int rev, DateTime dt, string url, bool active, bool req)
        {
            Name = name;
            Platform = plat;
            VersionMajor = maj;
            VersionMinor = min;
            VersionRev = rev;
            LastUpdate = dt;
            Location = url;
            Active = active;
            Required = req;
        }
    }
}
