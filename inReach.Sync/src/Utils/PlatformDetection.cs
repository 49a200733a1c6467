using System;
using System.Runtime.InteropServices;
using System.IO;

namespace inReach.Sync.Utils
{
    /// <summary>
    /// Flags are fixed once per process; at most one of them is true, and neither on other Unix
    /// systems.
    /// </summary>
    public static class PlatformDetection
    {
        public static readonly bool IsWindows;
        public static readonly bool IsMac;

        static PlatformDetection()
        {
            // http://www.mono-project.com/FAQ:_Technical#How_to_detect_the_execution_platform_.3F
            //
            // from this article, comparing PROCESSOR_ARCHITECTURE values are not consistent!
            // http://www.mono-project.com/Guidelines:Application_Deployment#Platform_detection_code
            // PLATFORM_ARCHITECTURE is not a env var on Windows

            // this is quite different than article above for Mono on Windows, returns -1 and not a good indicator double checks with # sep
            IsWindows = Path.DirectorySeparatorChar == '\\';

            // if not 'windows', check for mac
            IsMac = !IsWindows && IsRunningOnMac();
        }

        // got this approach from http://stackoverflow.com/questions/5116977/how-to-check-the-os-version-at-runtime-e-g-windows-or-linux-without-using-a-con

        [DllImport("libc")]
        private static extern int uname(IntPtr buf);

        private static bool IsRunningOnMac()
        {
            IntPtr buf = IntPtr.Zero;
            try
            {
                // 8192 bytes leaves room for the whole utsname struct, whose first field, sysname,
                // is read as a C string.
                buf = Marshal.AllocHGlobal(8192);
                // This is a hacktastic way of getting sysname from uname ()
                if (uname(buf) == 0 && Marshal.PtrToStringAnsi(buf) == "Darwin")
                {
                    return true;
                }
            }
            catch { }
            finally
            {
                if (buf != IntPtr.Zero)
                    Marshal.FreeHGlobal(buf);
            }

            return false;
        }

    }
}
