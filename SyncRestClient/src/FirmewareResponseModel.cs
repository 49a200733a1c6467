/*
 * Describes a firmware release returned by the firmware endpoints: an ID, location, checksum,
 * name, release time and a three-part version.
 */
using System;

namespace SyncRestClient
{
    public class FirmewareResponseModel
    {
        public int FirmwareRevId { get; set; }
        public string URL { get; set; }
        public string CheckSum { get; set; }
        public string Name { get; set; }

        public DateTime ReleaseDate { get; set; }

        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        public int VersionRev { get; set; }

        public override string ToString()
        {
            // Shows only the version, so 2, 1 and 400 print as "( 2.1.400 )".
            return string.Format("( {0}.{1}.{2} )", VersionMajor, VersionMinor, VersionRev);
        }

    }
}
