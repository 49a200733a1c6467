/*
 * Starts the desktop program: Main sets up log4net, strips a "-c <culture>" pair from the
 * arguments to set the resource culture, then passes the remaining arguments and a set of static
 * callbacks to Synchronization.SyncedStartup. BeforeStart creates the App and the MainWindow and
 * stores the window in the shared _main field. ReceiveUrl and AfterStart both dereference _main,
 * so they depend on BeforeStart having run first. ShowError shows a message box, owned by the main
 * window once one exists, and BringMainToFront loops on a wait handle, raising that window on each
 * signal.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using inReach.Sync.Resources;
using inReach.Sync.Utils;
using log4net;

namespace SyncDesk.Wpf
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// One shared logger, because every member of this class that logs is static.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof (App));
        /// <summary>
        /// Assigned only in BeforeStart; BringMainToFront checks it for null, but ReceiveUrl and
        /// AfterStart do not.
        /// </summary>
        private static MainWindow _main;

        /// <summary>
        /// WPF UI objects need a single-threaded apartment thread, hence STAThread;
        /// DebuggerNonUserCode makes the debugger step over this method.
        /// </summary>
        [DebuggerNonUserCode, STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Reads the log4net settings from the application config file, before the first
                // log call below.
                log4net.Config.XmlConfigurator.Configure();
                // The culture is set before anything else reads resource strings, and the "-c"
                // pair is removed so SyncedStartup only receives the other arguments.
                args = SetCultureFromArgs(args);
                LogCurrentCulture();

                // Allow sync engine to control our startup and error messaging
                Synchronization.SyncedStartup(
                    args,
                    BeforeStart,
                    ReceiveUrl,
                    BringMainToFront,
                    AfterStart,
                    ShowError,
                    OsxCallback);
            }
            catch (Exception ex)
            {
                // A startup exception is only logged, with no message box, and Main then returns.
                log.Error("Error starting app.", ex);
            }
        }

        private static void LogCurrentCulture()
        {
            // A null culture is logged as such; a culture with a null Name is logged with
            // placeholder text.
            var culture = Localizer.GetCurrentCulture();
            if (culture == null)
            {
                log.Info("No current culture");
                return;
            }

            log.Info("Current Culture: " + (culture.Name ?? "Null Culture Name"));
        }

        /// <summary>
        /// The callback passed in is never invoked on Windows; only a warning is written.
        /// </summary>
        private static void OsxCallback(Action<string> callback)
        {
            log.Warn("OsxCallback called in windows app.");
        }

        public static void ReceiveUrl(string url)
        {
            // Throws NullReferenceException if it runs before BeforeStart has created the window.
            _main.ReceiveUrl(url);
        }

        public static void BeforeStart()
        {
            // BringMainToFront keeps looping only while Running is true.
            Synchronization.Running = true;
            // Constructing the App sets Application.Current, which AfterStart and ShowError use.
            var app = new App();
            app.InitializeComponent();

            _main = new MainWindow();
            _main.Show();

            // Main Form created, Sync App Ready to Go
            _main.StartSyncAppEvents();
        }

        public static void ShowError(string message, Exception ex)
        {
            // A blank or whitespace-only message falls back to the exception's own Message.
            log.Error(ex);

            if (String.IsNullOrWhiteSpace(message))
            {
                message = ex.Message;
            }

            // At startup the MainWindow is null.
            if (Application.Current == null || Application.Current.MainWindow == null)
            {
                MessageBox.Show(message, RESOURCES_SYNCAPP.SYNCAPP_ERROR_BOX_CAPTION, MessageBoxButton.OK);
                return;
            }

            // Passing the window as owner keeps the box in front of it and modal to it.
            MessageBox.Show(Application.Current.MainWindow, message, RESOURCES_SYNCAPP.SYNCAPP_ERROR_BOX_CAPTION,
                MessageBoxButton.OK);
        }

        /// <summary>
        /// Unlike the two-argument overload, this one neither logs nor checks for a missing
        /// Application.Current or main window; MainWindow.ShowLoginDialog calls it once the window
        /// exists.
        /// </summary>
        internal static void ShowError(string message)
        {
            MessageBox.Show(Application.Current.MainWindow, message, RESOURCES_SYNCAPP.SYNCAPP_ERROR_BOX_CAPTION,
                MessageBoxButton.OK);
        }

        public static void AfterStart()
        {
            // Blocks in the WPF message loop until the application shuts down.
            Application.Current.Run(_main);
        }

        public static void BringMainToFront()
        {
            // One bring-to-front for each signal from a second launch; the signal the core sends
            // after Run, with Running cleared, ends the thread.
            while (Synchronization.BringToFrontEventWait.WaitOne() && Synchronization.Running)
            {
                // Window members may only be used on the dispatcher thread, so the work is
                // marshalled with Invoke, which waits for it to finish before the next signal is
                // awaited.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (_main == null)
                    {
                        return;
                    }

                    // Activate alone does not restore a minimized window, so the state is reset
                    // first.
                    if (_main.WindowState == WindowState.Minimized)
                    {
                        _main.WindowState = WindowState.Normal;
                    }

                    _main.Activate();
                    // Setting Topmost on and straight off brings the window above others without
                    // leaving it pinned on top.
                    _main.Topmost = true;
                    _main.Topmost = false;
                    _main.Focus();
                }));
            }
        }

        /// <summary>
        /// Example: {"-c", "fr-FR", "sync"} sets RESOURCES_SYNCAPP.Culture to fr-FR and returns
        /// {"sync"}; an unknown culture name makes the CultureInfo constructor throw, which Main's
        /// catch logs.
        /// </summary>
        private static string[] SetCultureFromArgs(string[] args)
        {
            var cultureAndArgs = GetAndRemoveCulture(args);

            if (!String.IsNullOrWhiteSpace(cultureAndArgs.Culture))
            {
                // Set possible fall back set
                var culture = new System.Globalization.CultureInfo(cultureAndArgs.Culture);
                log.Debug("Culture before change - " + (RESOURCES_SYNCAPP.Culture == null ? "No Culture Set" : RESOURCES_SYNCAPP.Culture.DisplayName));
                RESOURCES_SYNCAPP.Culture = culture;
            }

            return cultureAndArgs.Args;
        }

        /// <summary>
        /// "-c" matches case-insensitively and consumes the next argument as its value, so a later
        /// "-c" overrides an earlier one; null or empty input returns a result with empty Args and
        /// null Culture.
        /// </summary>
        private static RemoveCultureResult GetAndRemoveCulture(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return new RemoveCultureResult();
            }

            var remainingArgs = new System.Collections.Generic.List<String>();
            var result = new RemoveCultureResult();

            for (var index = 0; index < args.Length; index++)
            {
                if (args[index].Equals("-c", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Steps past the value so it is not copied into the remaining arguments.
                    index++;
                    if (index < args.Length)
                    {
                        result.Culture = args[index];
                    }
                    else
                    {
                        log.Error("Missing culture argument value.  Usage: -c <culture>");
                        // A trailing "-c" with no value ends the process with exit code 1.
                        Environment.Exit(1);
                    }
                }
                else
                {
                    remainingArgs.Add(args[index]);
                }
            }

            result.Args = remainingArgs.ToArray();

            return result;
        }

        /// <summary>
        /// Args never returns null: its getter substitutes an empty array the first time it is read
        /// unset.
        /// </summary>
        internal class RemoveCultureResult
        {
            private string[] args;

            public string[] Args
            {
                get => args ?? (args = new string[0]);
                set => args = value;
            }

            public string Culture { get; set; }
        }
    }
}
