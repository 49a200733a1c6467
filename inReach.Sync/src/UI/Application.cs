/*
 * Drives the main window's state from a SyncManager. Start identifies the platform, loads stored
 * credentials and builds the manager, whose status and error callbacks are turned into UI events
 * here. Most of these events are raised without a null check, so the UI must subscribe before
 * Start runs. SyncStatusChanged and SyncError can run off the UI thread; the volatile
 * SyncWorkInProgress and SyncButtonPressEnabled flags are set when a sync is queued and cleared by
 * Complete, by SyncError or when there is nothing to sync. Login, logout, IMEI and color input
 * feed new values into the manager and ask its CheckRunner for another run.
 */
using System;
using System.Configuration;
using System.Threading;
using AldeFen.Common.Devices.Usb;
using inReach.Sync.Core;
using inReach.Sync.Resources;
using inReach.Sync.Settings;
using inReach.Sync.Utils;
using log4net;
using SyncRestClient.Models;
using SyncRestClient;
using System.Linq;
using System.Collections.ObjectModel;
using System.Net;

namespace inReach.Sync.UI
{
    public delegate void AnimateMessage(string format, params object[] args);
    /// <summary>
    /// The callback receives the typed user text, the password and the save flag; failInfo is
    /// passed only for AuthFailureModel errors.
    /// </summary>
    public delegate void AskForCredentials(bool failedAuthentication, GotCredentials callback, AuthFailureModel failInfo = null);
}
namespace inReach.Sync.UI
{
    public class Application : IDisposable
    {
        private Platform _platform;
        private SyncManager _syncManager;
        private Credentials _credentials;
        //The sync process
        public volatile bool SyncWorkInProgress;

        /// <summary>
        /// Creates an empty object on first read, so callers get a non-null value even before
        /// Start.
        /// </summary>
        public Credentials Credentials
        {
            get
            {
                if (_credentials == null)
                    _credentials = new Credentials();
                return _credentials;
            }
            set { _credentials = value; }
        }

        /// <summary>
        /// Set by SyncError and cleared by a NotConnected status, a new sync press or a completed
        /// login.
        /// </summary>
        public bool ErrorFlag { get; set; }

        private bool FirstTimeSyncing { get; set; }
        private ApplicationInfo AppUpdate { get; set; }
        public volatile bool SyncButtonPressEnabled;
        /// <summary>
        /// Filled from the assembly description by IdentifyPlatform, which Start runs before
        /// ConfigureSyncManager hands the value to the manager.
        /// </summary>
        private string _appVersion = string.Empty;
        private static readonly ILog _log = LogManager.GetLogger(typeof(Application));

        /// <summary>
        /// Empty before a manager exists; afterwards, the environment that the manager currently
        /// holds.
        /// </summary>
        public string ConnectedEnvironment
        {
            get
            {
                if (_syncManager == null)
                {
                    return String.Empty;
                }
                return _syncManager.Environment;
            }
        }

        public event UITrigger EnvironmentChanged;
        public event UITrigger HideAnyDialogs;
        public event UITrigger DisableSyncButton;
        public event UITrigger EnableSyncButton;
        public event AskForCredentials ShowLoginDialog;
        public event UITrigger UpdateDescriptionMarkup;
        public event UITrigger StartAnimation;
        public event UITrigger StopAnimation;
        public event UITrigger ShowUnassignedDevice;
        public event UITrigger ShowSyncSuccess;
        public event UIMessage NewStatusMessage;
        public event UIMessage SyncButtonLabel;
        public event AnimateMessage NewAnimatedMessage;
        public event PromptForFirmwareFlash BrickedDevice;
        public event ShowAppUpdate NewAppVersion;
        public event AskForIMEI AskFor1XDeviceIMEI;
        public event UITrigger AskForDeviceColor;
        /// <summary>
        /// Starts with an empty handler, so ProductChanged can raise it when nothing is subscribed.
        /// </summary>
        public event ProductTypeChange ProductTypeChange = (a) => { };
        public event UITrigger PreventExit;
        public event UITrigger AllowExit;
        public event UITrigger ResetMapsUI;
        public event UITrigger ShowLoginMenuItem;
        public event UITrigger ShowLogoutMenuItem;

        public Platform Platform
        {
            get { return _platform; }
        }

        /// <summary>
        /// Order matters: the platform must be known before credentials are read, because it
        /// decides whether the password is decrypted, and the credentials must be loaded before
        /// ConfigureSyncManager reads their name, password and environment.
        /// </summary>
        public void Start()
        {
            _log.Debug("OS Version: " + Environment.OSVersion.VersionString);
            PreventMacLogInHang();
            DisableSyncButton();
            IdentifyPlatform();
            // Passing true lets a corrupt settings file be deleted and read once more.
            Credentials = Credentials.GetCredentials(true, _platform);

            if (Credentials.AreEmpty)
            {
                ShowLoginMenuItem();
            }
            else
            {
                ShowLogoutMenuItem();
            }

            ConfigureSyncManager();
            LogUsername();
        }

        private static void PreventMacLogInHang()
        {
            _log.Debug("Platform Version " + OSInformation.PlatformVersion);
        }

        public void SyncButtonPressed()
        {
            // Presses are dropped while the button is logically disabled or while a sync is
            // already queued or running.
            if (!SyncButtonPressEnabled)
            {
                return;
            }
            if (SyncWorkInProgress)
            {
                return;
            }
            ErrorFlag = false;

            // When there are no credentials in memory or in settings, the login dialog opens
            // instead; its callback schedules a check rather than starting this sync.
            if (NeedCredentials())
            {
                ShowLogin();
                return;
            }
            // The busy flags are set before the work is queued, so a second press is ignored; they
            // are read on the worker thread too, which is why both fields are volatile.
            SyncWorkInProgress = true;
            SyncButtonPressEnabled = false;
            // The connect and the steps run on a thread-pool thread, so every UI event raised in
            // this delegate fires off the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
             {
                 StartAnimation();
                 NewAnimatedMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_DETERMINING_UPDATES);
                 _syncManager.ConnectDevice(Credentials.Username, Credentials.Password);

                // When the device is not connected or there is nothing to sync, it frees the button
                // and schedules another check instead of running steps.
                if (!_syncManager.Connected || _syncManager.SyncSteps.Count == 0)
                 {
                    StopAnimation();
                    SyncWorkInProgress = false;
                    SyncButtonPressEnabled = true;
                    _syncManager.CheckRunner.ScheduleRun();
                     return;
                 }
                // Both busy flags stay set until a Complete status or SyncError clears them.
                _syncManager.ExecuteAllStepsASync();
            });
        }

        public void SkipMapsButtonPressed()
        {
            _syncManager.SkipMaps();
        }

        /// <summary>
        /// False before a manager exists.
        /// </summary>
        public bool UserCancelledMaps()
        {
            return _syncManager != null && _syncManager.UserCancelledMapSync;
        }

        /// <summary>
        /// Stored settings are cleared first, then the in-memory copy; the manager keeps its old
        /// name and password until the login callback replaces them.
        /// </summary>
        public void LoggedOut()
        {
            Credentials.ClearStoredCredentials();
            Credentials = new Credentials();
            ShowLogin();
        }

        /// <summary>
        /// May run before Start, in which case it builds the manager itself; ConfigureSyncManager
        /// disposes that manager when Start builds its own.
        /// </summary>
        public void SetIncomingIMEI(string imei)
        {
          if (_syncManager == null)
            {
              ConfigureSyncManager();
            }

          // An empty value still leaves a manager created, but schedules no check.
          if (string.IsNullOrEmpty(imei))
            {
              return;
            }

          // A value containing a question mark is read as a link, and only its imei parameter is
          // kept; any other value is used as the IMEI itself.
          if (imei.Contains("?"))
            {
              _syncManager.IncomingIMEI = parseURLForParam(imei, "imei");
            }
          else
            {
              _syncManager.IncomingIMEI = imei;
            }
          _syncManager.CheckRunner.ScheduleRun();

        }

        /// <summary>
        /// Needs an existing manager; the chosen color is picked up by the scheduled check.
        /// </summary>
        public void SetDeviceType(DeviceColor color)
        {
            _syncManager.DeviceType = color;
          _syncManager.CheckRunner.ScheduleRun();
        }

        private void ClearDeviceColor()
        {
            _syncManager.DeviceType = DeviceColor.None;
        }

        public void ClearIncomingIMEI()
        {

            _syncManager.IncomingIMEI = string.Empty;
        }


        /// <summary>
        /// Case-insensitive lookup of one query parameter. Example: "x?IMEI=30AB&amp;y=1" is
        /// lowercased to "x?imei=30ab&amp;y=1", split on '?' and '&amp;' into "x", "imei=30ab" and
        /// "y=1", and "30ab" is returned. The value comes back lowercased, only the text before any
        /// second '=' is kept, and a missing parameter gives an empty string.
        /// </summary>
        private string parseURLForParam(string url, string paramName)
        {
            string lowerURL = url.ToLower();
            string lowerParamString = paramName.ToLower() + "=";
            string[] urlParts = lowerURL.Split('?', '&');

            foreach (var part in urlParts)
            {
                if (part.StartsWith(lowerParamString,StringComparison.InvariantCulture))
                {
                    string[] keyAndValue = part.Split('=');
                    return keyAndValue[1];
                }
            }
            return string.Empty;
        }

        private void LogUsername()
        {
            _log.Info("Logged in user " + Credentials.Username);
        }

        /// <summary>
        /// Builds a fresh manager from the current platform, version and credentials, wires its
        /// callbacks, puts the UI in its not-connected state, and starts the app update check and
        /// the first device connect.
        /// </summary>
        private void ConfigureSyncManager()
        {
            // A manager built earlier, for an IMEI handed in before Start, is let go first.
            if (_syncManager != null)
            {
                _syncManager.Dispose();
            }
            // The app setting is only a fallback; any non-null stored environment wins, even an
            // empty one.
            string environment = ConfigurationManager.AppSettings["SyncEnvironment"];

            if (Credentials != null && Credentials.Environment != null)
            {
                environment = Credentials.Environment;
            }

           
            _syncManager = new SyncManager(new SyncManager.Config
            {
                Platform = _platform,
                OsVersion = OSInformation.PlatformVersion,
                AppVersion = _appVersion,
                Environment = environment
            });
            _syncManager.Username = Credentials.Username;
            _syncManager.Password = Credentials.Password;
            // The handlers are attached before the direct NotConnected call and the connect, so
            // statuses raised from then on reach the UI.
            _syncManager.SyncStatusChanged += SyncStatusChanged;
            _syncManager.SyncError += SyncError;
            SyncStatusChanged(SyncStatus.NotConnected, null);
            _syncManager.CheckForAppUpdate();
            // Without credentials the manager is still asked to connect, with a null name and
            // password.
            if (!NeedCredentials())
            {
                _syncManager.ConnectDevice(Credentials.Username, Credentials.Password);
            }
            else
            {
                _syncManager.ConnectDevice(null, null);
            }

            UpdateDescriptionMarkup();

            // The UI's EnvironmentChanged event is raised only when something is subscribed to it.
            _syncManager.EnvironmentChanged += (sender, e) =>
            {
                if (EnvironmentChanged != null)
                {
                    EnvironmentChanged();
                }
            };

            _log.Info("program init finished.");
        }

        public bool IsDeviceConnected()
        {
            if (_syncManager == null)
            {
                return false;
            }
            return _syncManager.Connected;
        }

        //!! Careful this is on non UI thread 
        public void SyncStatusChanged(SyncStatus status, string message, object data = null)
        {
            if (status == SyncStatus.NotConnected)
            {
                ErrorFlag = false;
            }

            if (status == SyncStatus.PreparingFirmware || status == SyncStatus.InstallProgressUpdate)
            {
                if (PreventExit != null)
                    PreventExit();
            }
            else
            {
                if (AllowExit != null)
                    AllowExit();
            }

            if (ErrorFlag && status == SyncStatus.NotConnected)
            {
                ErrorFlag = false;
            }

            switch (status)
            {
                case SyncStatus.NotConnected:
                    FirstTimeSyncing = true;
                    DisableSyncButton();
                    NewAnimatedMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_LOOKING);
                    break;
                case SyncStatus.DetermingUpdates:
                    StartAnimation();
                    NewAnimatedMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_DETERMINING_UPDATES);
                    break;
                case SyncStatus.Connected:
                    StopAnimation();
                    FirstTimeSyncing = true;
                    NewAnimatedMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_DETERMINING_UPDATES);
                    HideAnyDialogs();
                    break;
                case SyncStatus.SyncNeeded:
                    StopAnimation();
                    NewStatusMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_SYNC_NEEDED);
                    EnableSyncButton();
                    break;
                case SyncStatus.Syncing:
                    StartAnimation();
                    // message and data are passed on as format arguments for the syncing text.
                    NewStatusMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_SYNCING, message ?? string.Empty, data);
                    SyncButtonLabel(RESOURCES_SYNCAPP.SYNCAPP_MAIN_SYNC_BUTTON_ANIMATED_LABEL);
                    break;
                case SyncStatus.PotentialAppUpdateAvailable:
                    StopAnimation();
                    // A hard cast: a payload of another type throws here, while null reaches
                    // handleAppUpdate and is only logged.
                    ApplicationInfo appInfo = (ApplicationInfo) data;
                    handleAppUpdate(appInfo);
                    break;

                case SyncStatus.UpdateAvailable:
                    StopAnimation();
                    // A soft cast, so a missing payload or one of another type shows the message
                    // with an empty firmware name.
                    FirmewareResponseModel info = data as FirmewareResponseModel;
                    string infoName = "";
                    if (info != null)
                        infoName = info.Name;
     
                    NewStatusMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_UPDATE_AVAILABLE, infoName);
                    break;

                case SyncStatus.InstallingFirmware:
                    NewAnimatedMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_INSTALLING, message);
                    StartAnimation();
                    break;

                case SyncStatus.PreparingFirmware:
                    StartAnimation();
                    NewStatusMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_PREPARING, message);
                    break;

                case SyncStatus.InstallProgressUpdate:
                    NewStatusMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_INSTALLING_PROGRESS, message, data);
                    break;
                case SyncStatus.PossibleBrickedDevice:
                    handleBrickedDevice();
                    break;

                case SyncStatus.Restarting:
                    NewAnimatedMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_RESTART);
                    break;

                case SyncStatus.MapsStarted:
                    if (ResetMapsUI != null)
                        ResetMapsUI();
                    break;

                // Ends a sync: both busy flags are cleared so the button works again, and the IMEI
                // and color given for this run are reset so the next check starts without them.
                case SyncStatus.Complete:
                    StopAnimation();
                    SyncWorkInProgress = false;
                    SyncButtonPressEnabled = true;
                    if (IsDeviceConnected())
                    {
                        EnableSyncButton();
                    }
                    NewStatusMessage(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_COMPLETE);
                    SyncButtonLabel(RESOURCES_SYNCAPP.SYNCAPP_MAIN_SYNC_BUTTON_LABEL);
                    ClearIncomingIMEI();
                    ClearDeviceColor();
                    ShowSyncSuccess();
                    if (_syncManager.UnassignedDevice)
                    {
                        ShowUnassignedDevice();
                    }
                    break;

                case SyncStatus.NeedIMEI:
                    StopAnimation();
                    AskFor1XDeviceIMEI();
                    break;

                case SyncStatus.NeedColor:
                    StopAnimation();
                    AskForDeviceColor();
                    break;

                // The message carries the product name, which is compared with the enum names; a
                // name with no match, including Unknown, raises nothing.
                case SyncStatus.ProductChanged:
                    if (message == ProductType.OneX.ToString())
                        ProductTypeChange(ProductType.OneX);
                    else if (message == ProductType.SE.ToString())
                        ProductTypeChange(ProductType.SE);
                    else if (message == ProductType.Explorer.ToString())
                        ProductTypeChange(ProductType.Explorer);
                    else if (message == ProductType.SE3.ToString())
                        ProductTypeChange(ProductType.SE3);
                    else if (message == ProductType.Explorer3.ToString())
                        ProductTypeChange(ProductType.Explorer3);
                    else if (message == ProductType.Mini.ToString())
                        ProductTypeChange(ProductType.Mini);
                    break;
                
                // ReSync changes nothing beyond the exit permission set above; SyncError raises
                // this status.
                case SyncStatus.ReSync:
                    break;
                default:
                    break;
            }
        }

        private void handleAppUpdate(ApplicationInfo app)
        {
            if (app != null)
            {
                AppUpdate = app;
                _log.Info(String.Format("Current app version: {0}, lastest app version: {1}", VersionInfo.AssemblyVersion, app.Version));
                //see if we need to self update
                Version current = VersionInfo.AssemblyVersion;
                bool isLocalBuild = VersionInfo.AssemblyVersion.Revision == 0;
                bool updateAvail = app.Version.CompareTo(current) > 0;

                if (isLocalBuild)
                {
                    _log.Debug("Local build detected, making not required.");
                    app.Required = false;
                }

                if (app.Required && updateAvail)
                {
                    SyncButtonPressEnabled = false;
                    DisableSyncButton();
                    // Auto-continue is turned off only when a manager exists.
                    if (_syncManager != null)
                    {
                        _syncManager.AllowAutoContinue = false;
                    }
                }

                if (updateAvail)
                {
                    NewAppVersion(app);
                }
            }
            if (app == null)
            {
                _log.Warn("Attempting to get latest app info returned null.");
            }
        }

        /// <summary>
        /// Turns any sync failure into a single status message and a UI reset. ReSync is raised
        /// first, which only re-allows exit; ErrorFlag is set after that call, so nothing in it
        /// clears the flag.
        /// </summary>
        public void SyncError(Exception ex)
        {
            _log.Error(ex);
            StopAnimation();
            SyncStatusChanged(SyncStatus.ReSync, null);
            DisableSyncButton();
            SyncWorkInProgress = false;
            ErrorFlag = true;

            // This default text is kept for a ServerError whose payload matches none of the three
            // known models, and for a SyncErrorModel with an empty description.
            string errMessage = RESOURCES_SYNCAPP.SYNCAPP_UNEXPECTED_ERROR;

            if (ex is ServerError)
            {
                ServerError e = ex as ServerError;
                if (e.Error is AuthFailureModel)
                {
                    AuthFailureModel err = e.Error as AuthFailureModel;
                    bool forceLoginApper = true;

                    // A provisioned user who still needs credentials gets the login dialog without
                    // the failed-authentication flag and no status message, because a null message
                    // is skipped at the end.
                    if (err.ReasonCode == AuthFailureModel.ReasonCodeEnum.ProvisionedUserNeedsCreds && err.ActionCode == AuthFailureModel.ActionCodeEnum.ShowLogin)
                    {
                        forceLoginApper = false;
                        errMessage = null;
                    }
                    else if (NeedCredentials())
                    {
                        errMessage = RESOURCES_SYNCAPP.SYNCAPP_LOGIN_REQUIRED + "\n" + RESOURCES_SYNCAPP.SYNCAPP_TO_CONTINUE_SYNCING_LOGIN;
                    }
                    else
                    {
                        errMessage = RESOURCES_SYNCAPP.SYNCAPP_ERROR_BOX_CAPTION + "\n" + err.DisplayMessage;
                    }
                    // Every other auth failure opens the dialog marked as failed and passes the
                    // failure details along.
                    ShowLogin(forceLoginApper, err);

                }
                else if (e.Error is SyncErrorModel)
                {
                    SyncErrorModel err = e.Error as SyncErrorModel;
                    switch (err.Code)
                    {
                        case SyncErrorCode.AuthenticationError:
                            if (NeedCredentials())
                            {
                                errMessage = RESOURCES_SYNCAPP.SYNCAPP_LOGIN_REQUIRED + "\n" + RESOURCES_SYNCAPP.SYNCAPP_TO_CONTINUE_SYNCING_LOGIN;
                            }
                            else
                            {
                                errMessage = RESOURCES_SYNCAPP.SYNCAPP_ERROR_BOX_CAPTION + "\n" + err.Message;
                            }
                            ShowLogin(true);
                            break;
                        case SyncErrorCode.UnassignedDeviceError:
                            ShowUnassignedDevice();
                            errMessage = RESOURCES_SYNCAPP.SYNCAPP_ERROR_BOX_CAPTION + "\n" + err.Message;
                            break;
                        default:
                            if (!string.IsNullOrEmpty(err.Description))
                                errMessage = RESOURCES_SYNCAPP.SYNCAPP_ERROR_BOX_CAPTION + "\n" + err.Description;
                            break;
                    }
                }
                else if (e.Error is WebApiError)
                {
                    WebApiError err = e.Error as WebApiError;
                    errMessage = RESOURCES_SYNCAPP.SYNCAPP_SERVER_ERROR + "\n" + err.Message + "; " + err.Description;
                }
            }
            else if (ex is WebException)
            {
                WebException e = ex as WebException;
                // Only a connection failure gets the internet-required text plus any inner
                // message; other web errors show the exception's own message.
                if (e.Status == WebExceptionStatus.ConnectFailure)
                {
                    errMessage = RESOURCES_SYNCAPP.SYNCAPP_INTERNET_REQUIRED + "\n";
                    if (e.InnerException != null)
                        errMessage += " (" + e.InnerException.Message + ")";
                }
                else
                {
                    errMessage = RESOURCES_SYNCAPP.SYNCAPP_SERVER_ERROR + "\n" + e.Message;
                }
            }
            else if (ex is AggregateException)
            {
                // Nested aggregates are flattened and each inner message gets its own line;
                // cancellations are preceded by the map-transfer-cancelled text.
                ReadOnlyCollection<Exception> reasons = (ex as AggregateException).Flatten().InnerExceptions;
                errMessage = RESOURCES_SYNCAPP.SYNCAPP_ERROR_BOX_CAPTION + "\n" + RESOURCES_SYNCAPP.SYNCAPP_UNEXPECTED_ERROR +
                            string.Concat(reasons.Select(i => i is OperationCanceledException ? "\n" + RESOURCES_SYNCAPP.SYNCAPP_MAP_TRANSFER_CANCELLED + "\n" + i.Message : "\n" + i.Message));
            }
            else
            {
                errMessage = RESOURCES_SYNCAPP.SYNCAPP_ERROR_BOX_CAPTION + "\n" + ex.Message;
            }

            if (!string.IsNullOrEmpty(errMessage))
            {
                NewStatusMessage(errMessage);
            }
            // While the device is still connected, pending steps are dropped and the button is
            // enabled again; otherwise the button and the press flag stay as they were.
            if (_syncManager.Connected)
            {
                _syncManager.SyncSteps.Clear();
                EnableSyncButton();
                SyncButtonPressEnabled = true;
            }
        }

        /// <summary>
        /// The UI answers through the callback; only a yes starts recovery on a thread-pool thread,
        /// and a failed install is reported through SyncError with the bricked-device text.
        /// </summary>
        public void handleBrickedDevice()
        {
            FirmwareFlashResponse callback = delegate(bool ok)
            {
                if (ok)
                {
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        StartAnimation();
                        NewAnimatedMessage(RESOURCES_SYNCAPP.SYNCAPP_DETERMINING_UPDATES);

                        if (!_syncManager.GetAndInstallFirmwareForBrickedDevice())
                        {
                            SyncError(new Exception(RESOURCES_SYNCAPP.SYNCAPP_BRICKED_DEVICE));
                        }
                    });
                }
            };

            BrickedDevice(callback);
        }

        /// <summary>
        /// The dialog's callback copies the new credentials into the manager, clears the error
        /// flag, resets the manager's sync info and schedules a check, so the next check runs with
        /// the new login.
        /// </summary>
        private void ShowLogin(bool failedAuth = false, AuthFailureModel failInfo = null)
        {
            GotCredentials callback = delegate(string user, string pass, bool save)
            {
                SetCredentials(user, pass, save);
                _syncManager.Username = Credentials.Username;
                _syncManager.Password = Credentials.Password;
                _syncManager.Environment = Credentials.Environment;
                ErrorFlag = false;
                UpdateDescriptionMarkup();
                _syncManager.ResetSyncInfo();
                _syncManager.CheckRunner.ScheduleRun();
            };
            ShowLoginDialog(failedAuth, callback, failInfo);
        }

        /// <summary>
        /// The typed text is split into user name and environment by UserEnvironmentSplitter. With
        /// save false the credentials live only in memory and the stored settings stay unchanged;
        /// the log-out menu item is shown either way.
        /// </summary>
        private void SetCredentials(string userAndEnvironment, string pass, bool save)
        {
            UserEnvironmentSplitter splitter = new UserEnvironmentSplitter(userAndEnvironment);
            Credentials = new Credentials() { Username = splitter.Username, Password = pass, Environment = splitter.Environment };
            if (save)
            {
                Credentials.StoreCredentials(Credentials, _platform);
            }
            //change anything to do with login message
            ShowLogoutMenuItem();
        }

        /// <summary>
        /// True only when the in-memory credentials are empty and a fresh read of settings is empty
        /// too. The fresh read is only tested, not kept in Credentials, and it may delete a corrupt
        /// settings file as a side effect.
        /// </summary>
        private bool NeedCredentials()
        {
            return Credentials.AreEmpty && Credentials.GetCredentials(true, _platform).AreEmpty;
        }

        /// <summary>
        /// Mac is checked after Windows, so if both report true the result is OSX; on any other
        /// platform _platform keeps its default value.
        /// </summary>
        private void IdentifyPlatform()
        {


            _appVersion = VersionInfo.AssemblyDescription;
            if (PlatformDetection.IsWindows)
            {
                _platform = Platform.WINDOWS;
            }
            if (PlatformDetection.IsMac)
            {
                _platform = Platform.OSX;
            }
        }

        /// <summary>
        /// Only the manager is released; event subscriptions are left as they are.
        /// </summary>
        public void Dispose()
        {
            if (_syncManager != null)
            {
                _syncManager.Dispose();
            }
        }
    }
}
