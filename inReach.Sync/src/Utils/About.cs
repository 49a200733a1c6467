using System;

namespace inReach.Sync.Utils
{
    /// <summary>
    /// Controller for the about inReach-sync dialog.
    /// </summary>
    public class About
    {
        /// <summary>
        /// Gets the version as a string; something like: major . minor . build . revision, example: "1.0.91.2719"
        /// </summary>
        /// <returns>string version</returns>
        public static string GetVersion()
        {
            string version = VersionInfo.AssemblyVersion.ToString();

            // If it has a description string, then it is probably a COAST version
            // append that to the version string.
            string desc = VersionInfo.AssemblyDescriptionStrict.Trim();
            // Only the first word of the description is appended, e.g. "1.0.91.2719" with "X12
            // build" gives "1.0.91.2719 (X12)".
            if (!String.IsNullOrWhiteSpace(desc))
            {
                // Get the first part of the string, after the first space, title
                string firstWord = desc;
                int space = desc.IndexOf(" ");
                if (0 <= space) firstWord = firstWord.Substring(0, space).Trim();

                if (!String.IsNullOrEmpty(firstWord))
                    version += " (" + firstWord + ")";
            }

            return version;
        }

    }
}
