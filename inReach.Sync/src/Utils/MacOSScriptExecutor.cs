/*
 * Runs AppleScript source by piping it to osascript's standard input and collecting what the
 * process prints.
 */
using System;
using System.Diagnostics;

namespace inReach.Sync.Utils
{
    public static partial class MacOSScriptExecutor
    {
        /// <summary>
        /// Runs the AppleScript with osascript and returns what it printed, or null when it could
        /// not run at all.
        /// </summary>
        public static string ExecuteAppleScript(string script)
        {
            try
            {
                var startInfo = new ProcessStartInfo("osascript")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(startInfo))
                {
                    process.StandardInput.Write(script);
                    // Closing stdin marks the end of the script, and osascript waits for that
                    // before running it.
                    process.StandardInput.Close();
                    // Stderr is drained asynchronously while stdout is read, so neither pipe can
                    // fill and stall the process; the result is stdout followed by stderr.
                    var errors = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output + errors.Result;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
