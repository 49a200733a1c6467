/*
 * Asks macOS to turn off Spotlight indexing for one volume by running an AppleScript through
 * MacOSScriptExecutor, retrying up to a set count. The script is built once in the constructor.
 * Each AttemptDisableSpotlight call runs it and sets the AutoResetEvent passed as its state once
 * indexing is reported off, the limit is reached, or the script cannot run at all.
 */
using System;
using System.Linq;
using System.Threading;
using log4net;
using inReach.Sync.Utils;

namespace inReach.Sync.Tasks
{
    public class DisableSpotlightTask
    {
        public DisableSpotlightTask(int count, string targetDir, ILog log)
        {
            _invokeCount = 0;
            _maxCount = count;
            _targetDir = targetDir;
            // _targetDir must already be assigned here, because BuildCommands reads it.
            _commands = BuildCommands();
            _log = log;
        }

        public void AttemptDisableSpotlight(object stateInfo)
        {
            AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;

            string execResult = MacOSScriptExecutor.ExecuteAppleScript(_commands);
            if (execResult != null)
            {
                if (execResult.Contains(indexingDisabled) || execResult.Contains(indexingAndSearchingDisabled))
                {
                    _log.Info("Spotlight indexing disabled for volume: \"" + _targetDir + "\"");
                    autoEvent.Set();
                }
                else if(_invokeCount == _maxCount)
                {
                    _log.Info("Unable to disable Spotlight indexing for volume: \"" + _targetDir + "\" " + execResult);
                    autoEvent.Set();
                }

                // The limit is checked before the count rises, so with count 2 the event is set on
                // the third failed attempt, when _invokeCount equals 2.
                _invokeCount++;
                return;
            }

            _log.Info("Unknown error occured disabling Spotlight indexing for volume: \"" + _targetDir + "\"");
            autoEvent.Set();
        }

        private int _invokeCount;
        private int _maxCount;

        private ILog _log;

        private string _targetDir;
        private string _commands;
        private const string mdutilCommand = "mdutil -i off -d ";
        private const string shellStarter = "do shell script ";

        private const string indexingDisabled = "Indexing disabled";
        private const string indexingAndSearchingDisabled = "Indexing and searching disabled";

        private string BuildCommands()
        {
            // the volume path is passed to the shell as a single quoted argument
            string escapedDir = (_targetDir ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Escaping backslashes and double quotes keeps the path one AppleScript string
            // literal; quoted form of then does the shell quoting, and a null directory gives an
            // empty path.
            return shellStarter + "\"" + mdutilCommand + "\" & quoted form of \"" + escapedDir + "\"";
        }
    }
}
