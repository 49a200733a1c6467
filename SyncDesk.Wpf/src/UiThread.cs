namespace SyncDesk.Wpf
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Threading;
    using log4net;

    /// <summary>
    /// Main (UI) thread wrapper utility intended to capture an Action and process it in sequence.
    /// Used to coordinate main thread tasks such as dispatches from the InReachComm thread.
    /// </summary>
    public class UiThread
    {
        private readonly Dispatcher _dispatcher;
        private readonly object _blocker = new object();
        private readonly object _nameSwitch = new object();
        private readonly HashSet<string> _runningActions = new HashSet<string>();
        private readonly ILog _log = LogManager.GetLogger(typeof(UiThread));

        public UiThread(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Unique source of action ==> proceed only if previously ended all actions of that source
        /// Used to prevent overflow on UI thread dispatch queue in a slow design dialog situation
        /// </summary>
        public void NamedSequencedRun(string actionName, Action toRun)
        {
            // Only one run per name can be in flight; further calls with the same name are
            // dropped, not queued.
            lock (_nameSwitch)
            {
                if (_runningActions.Any(s => s == actionName))
                {
                    return;
                }

                _runningActions.Add(actionName);
            }

            // The name is removed even when toRun throws, so later calls with that name still run.
            try
            {
                SequencedRun(toRun);
            }
            finally
            {
                lock (_nameSwitch)
                {
                    _runningActions.Remove(actionName);
                }
            }
        }

        /// <summary>
        /// Runs the action on the dispatcher thread, one caller at a time.
        /// </summary>
        public void SequencedRun(Action toRun)
        {
            // Invoke blocks the caller until the action finishes on the dispatcher. Calling this
            // from inside an action on the UI thread while another thread holds _blocker can
            // deadlock.
            try
            {
                // Use NamedSequencedRun instead if really needed.
                lock (_blocker)
                {
                    _dispatcher.Invoke(toRun);
                }
            }
            catch (TaskCanceledException tce)
            {
                // A cancelled invoke, such as during dispatcher shutdown, is logged and swallowed.
                _log.Debug(tce);
            }
        }
        
    }
}
