/*
 * Holds the sync URL returned by GetSyncUrl and whether the device is provisioned.
 */
using System.Text;

namespace SyncRestClient
{
    public class SyncInfo
    {
        public string SyncURL { get; set; }

        public bool Provisioned { get; set; }

        #region Overrides

        /// <summary>
        /// Prints only SyncURL; Provisioned is left out.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SyncInformation");
            sb.AppendFormat("SyncURL: {0}\r\n", SyncURL);

            return sb.ToString();
        }

        #endregion
    }
}
