/*
 * Works out a readable OS version name once, in the static constructor, and exposes it through
 * PlatformVersion. On Windows the name comes from mapping the major and minor numbers of
 * Environment.OSVersion. On macOS the sw_vers tool is run. Any other platform gets "Unknown".
 */
using System;
using System.Diagnostics;

namespace inReach.Sync.Utils
{
    public static class OSInformation
    {
        public static string PlatformVersion { get; private set; }

        static OSInformation()
        {
            // get this at startup because on mac it is slow
            if (PlatformDetection.IsWindows)
            {
                PlatformVersion = GetWindowsVersionInfo();
            }
            else if (PlatformDetection.IsMac)
            {
                PlatformVersion = GetMacVersionInfo();
            }
            else
            {
                PlatformVersion = "Unknown";
            }
        }

        static string GetMacVersionInfo()
        {
            // spawn the command 
            using (Process proc = new Process()
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    FileName = "sw_vers",
                    Arguments = "-productVersion"
                }
            })
            {
                proc.Start();
                // The output is returned untrimmed, so it can end with the newline that sw_vers
                // prints.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                return output;
            }
        }

        static string GetWindowsVersionInfo()
        {
            return GetWindowsVersion(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);
        }

        static string GetWindowsVersion(int Major, int Minor)
        {
            // For example, 6.1 gives Windows 7, and major 10 gives Windows 10 whatever the minor
            // is; pairs not listed, such as 5.0 or 6.3, break out of the switch and fall back to
            // the full VersionString.
            switch (Major)
            {
                case 5:
                    if (Minor == 1)
                        return "Windows XP";
                    else if (Minor == 2)
                        return "Windows 2003";
                    break;

                case 6:
                    if (Minor == 0)
                        return "Windows Vista";
                    else if (Minor == 1)
                        return "Windows 7";
                    else if (Minor == 2)
                        return "Windows 8";
                    break;

                case 10:
                    return "Windows 10";
            }

            return Environment.OSVersion.VersionString;
        }
    }
}
