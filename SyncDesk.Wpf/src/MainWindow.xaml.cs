/*
 * Binds a sync engine object (inReach.Sync.UI.Application) to a MainViewModel used as DataContext.
 * Engine events mostly set model properties directly, while dialogs, animation and incoming URLs
 * go through a UiThread built on this window's Dispatcher. Button and menu clicks call back into
 * the engine, and dialog handlers (login, colour, IMEI, bricked device, app update) return the
 * user's answer through a callback or an engine setter. The engine is started only by
 * StartSyncAppEvents, which App calls after showing the window. Closing is cancelled while the
 * model's AllowExit is false, which the PreventExit and AllowExit events toggle.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using inReach.Sync;
using inReach.Sync.Resources;
using inReach.Sync.UI;
using log4net;
using SyncRestClient;
using SyncRestClient.Models;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Threading.Timer;

namespace SyncDesk.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Source of every engine event subscribed below and target of the user's commands.
        /// </summary>
        private readonly inReach.Sync.UI.Application _syncAppEvents;
        /// <summary>
        /// Handlers that open dialogs or touch the sync button animation run through this; the rest
        /// assign to the model directly.
        /// </summary>
        private readonly UiThread _uiThread;
        private readonly ILog _log = LogManager.GetLogger(typeof(MainWindow));
        private readonly MainViewModel _model = new MainViewModel();

        public MainWindow()
        {
            InitializeComponent();
            _uiThread = new UiThread(Dispatcher);
            _syncAppEvents = new inReach.Sync.UI.Application();

            // The model is set up before it becomes the DataContext, so bindings start with sync
            // disabled, the default label and description, and the placeholder image.
            InitializeModel();
            DataContext = Model;

            //  Binding to SyncAppEvents
            _syncAppEvents.ShowLoginDialog += SyncAppEvents_ShowLoginDialog;
            _syncAppEvents.DisableSyncButton += SyncAppEvents_DisableSyncButton;
            _syncAppEvents.AskFor1XDeviceIMEI += SyncAppEvents_AskFor1XDeviceIMEI;
            _syncAppEvents.AskForDeviceColor += SyncAppEvents_AskForDeviceColor;
            _syncAppEvents.BrickedDevice += SyncAppEvents_BrickedDevice;
            _syncAppEvents.EnableSyncButton += SyncAppEvents_EnableSyncButton;
            _syncAppEvents.HideAnyDialogs += SyncAppEvents_HideAnyDialogs;
            _syncAppEvents.NewAnimatedMessage += SyncAppEvents_NewAnimatedMessage;
            _syncAppEvents.NewAppVersion += SyncAppEvents_NewAppVersion;
            _syncAppEvents.NewStatusMessage += SyncAppEvents_NewStatusMessage;
            _syncAppEvents.ShowSyncSuccess += SyncAppEvents_ShowSyncSuccess;
            _syncAppEvents.ShowUnassignedDevice += SyncAppEvents_ShowUnassignedDevice;
            _syncAppEvents.StartAnimation += SyncAppEvents_StartAnimation;
            _syncAppEvents.StopAnimation += SyncAppEvents_StopAnimation;
            _syncAppEvents.SyncButtonLabel += SyncAppEvents_SyncButtonLabel;
            _syncAppEvents.UpdateDescriptionMarkup += SyncAppEvents_UpdateDescriptionMarkup;
            _syncAppEvents.ProductTypeChange += SyncAppEvents_ProductTypeChange;
            _syncAppEvents.PreventExit += SyncAppEvents_PreventExit;
            _syncAppEvents.AllowExit += SyncAppEvents_AllowExit;
            _syncAppEvents.ResetMapsUI += SyncAppEvents_ResetMapsUI;
            _syncAppEvents.ShowLoginMenuItem += SyncAppEvents_ShowLoginItem;
            _syncAppEvents.ShowLogoutMenuItem += SyncAppEvents_ShowLogoutItem;

            //  Binding to UI Controls
            LogOutItem.Click += LogOutItem_Click;
            AboutItem.Click += AboutItem_Click;
            SyncButton.Click += SyncButton_Click;
            SkipMapsButton.Click += SkipMapsButton_Click;
        }

        private void SyncAppEvents_ShowLoginItem()
        {
            // Only the text of the login/logout menu item changes here.
            Model.LoginItem = RESOURCES_SYNCAPP.SYNCAPP_LOGIN_LOG_IN_BUTTON;
        }

        private void SyncAppEvents_ShowLogoutItem()
        {
            Model.LoginItem = RESOURCES_SYNCAPP.SYNCAPP_MENU_ITEM_LOGOUT;
        }

        private void SyncButton_Click(object sender, EventArgs e)
        {
            // The model's map state is initialised before the engine is told; SkipMapsButton_Click
            // uses the reverse order, engine first and model second.
            Model.InitMapSync();

            _syncAppEvents.SyncButtonPressed();
        }

        private void SkipMapsButton_Click(object sender, EventArgs e)
        {
            _syncAppEvents.SkipMapsButtonPressed();
            Model.CancelMapSync();
        }

        private void SyncAppEvents_PreventExit()
        {
            Model.AllowExit = false;
        }

        private void SyncAppEvents_AllowExit()
        {
            Model.AllowExit = true;
        }

        private void SyncAppEvents_ResetMapsUI()
        {
            Model.InitMapSync();
        }

        private void SyncAppEvents_ProductTypeChange(ProductType product)
        {
            // The product enum's name is used as the image resource key.
            Model.DeviceImage = ApplicationResources.GetImageFromResource(product.ToString());
        }

        private void InitializeModel()
        {
            Model.DisableSync();
            Model.SyncButtonLabel = RESOURCES_SYNCAPP.SYNCAPP_MAIN_SYNC_BUTTON_LABEL;
            Model.Description = RESOURCES_SYNCAPP.SYNCAPP_MAIN_UPDATE_DESCRIPTION;
            // The "PlaceHolder" image shows until a ProductTypeChange event supplies the device's
            // image.
            Model.DeviceImage = ApplicationResources.GetImageFromResource("PlaceHolder");
            Model.SuppressMapSyncUI = false;
        }

        public MainViewModel Model => _model;

        private void AboutItem_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow.CreateAndShow(this);
        }

        private void LogOutItem_Click(object sender, RoutedEventArgs e)
        {
            // As we are in the UI thread, offload this to a worker thread
            Task.Factory.StartNew(() =>
            {
                _syncAppEvents.LoggedOut();
            });
        }

        private void SyncAppEvents_UpdateDescriptionMarkup()
        {
            // Example: ConnectedEnvironment "staging" gives " [Connecting to staging]"; a null or
            // whitespace environment clears the text.
            if (!string.IsNullOrWhiteSpace(_syncAppEvents.ConnectedEnvironment))
            {
                Model.ConnectionDescription = " [Connecting to " + _syncAppEvents.ConnectedEnvironment + "]";
                return;
            }

            Model.ConnectionDescription = null;
        }

        private void SyncAppEvents_SyncButtonLabel(string format, params object[] args)
        {
            // string.Format throws FormatException if the engine's format refers to more arguments
            // than it passed.
            Model.SyncButtonLabel = string.Format(format, args);
        }

        private void SyncAppEvents_StopAnimation()
        {
            _uiThread.SequencedRun(StopAnimation);
        }

        private void SyncAppEvents_StartAnimation()
        {
            _uiThread.SequencedRun(StartAnimation);
        }

        private void StartAnimation()
        {
            SyncButton.StartGifAnimation();
        }

        private void StopAnimation()
        {
            SyncButton.StopGifAnimation();
            // After the GIF stops, the button is reset to the static "SyncButton" image;
            // ShowSyncSuccess may later replace it.
            Model.ButtonImage = ApplicationResources.GetImageFromResource("SyncButton");
        }

        private void SyncAppEvents_ShowUnassignedDevice()
        {
            _uiThread.NamedSequencedRun("ShowUnassignedDevice", ShowUnassignedDevice);
        }

        private void ShowUnassignedDevice()
        {
            // Shown as an information box owned by this window, with an empty caption.
            MessageBox.Show(this, RESOURCES_SYNCAPP.SYNCAPP_MAIN_UNASSIGNED_DEVICE_ERROR, "", MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void SyncAppEvents_ShowSyncSuccess()
        {
            Model.ButtonImage = ApplicationResources.GetImageFromResource("SyncSuccessButton");
        }

        /// <summary>
        /// Fills the map progress fields only for a status whose first argument prints as "Maps"
        /// and whose second argument's type is exactly MapsProgressReport; the exact GetType
        /// comparison rejects subclasses.
        /// </summary>
        private void DoMapsStatus(string format, params object[] args)
        {
            // While map UI is suppressed, the caller has still set Status, but no progress fields
            // change.
            if (Model.SuppressMapSyncUI)
            {
                return;
            }

            if ((args != null) && (args.Length > 0) && (args[0].ToString() == "Maps") && (args.Length > 1) &&
                (args[1] != null) && args[1].GetType() == typeof(MapsProgressReport))
            {

                var report = (MapsProgressReport)args[1];

                // Each report first sets MapsInProgress; only a report with IsComplete moves the
                // state on to MapsComplete at the end.
                Model.MapsUIStatus = MapSyncUIStatus.MapsInProgress;
                Model.CopyFilesPercentComplete = report.CopyProgressReport.PercentComplete;
                Model.DownloadFilesPercentComplete = report.DownloadProgressReport.PercentComplete;
                Model.MapsOverallPercentComplete = report.OverallPercentComplete;

                // Percentages are cast to float before Localizer.GetPercent formats them.
                Model.MapsOverallPercentString = Localizer.Format(RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_MAP_OVERALL_PROGRESS, Localizer.GetPercent((float)report.OverallPercentComplete, 2));
                Model.Status = string.Format(format, args);

                Model.MapsDownloadStatusString = Localizer.Format(
                    RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_MAP_DOWNLOAD_PROGRESS,
                    report.DownloadProgressReport.CompleteCount,
                    report.DownloadProgressReport.TotalItems,
                    report.DownloadProgressReport.TotalBytesCompleted,
                    report.DownloadProgressReport.TotalBytesExpected,
                    Localizer.GetPercent((float)report.DownloadProgressReport.PercentComplete, 2));

                Model.MapsCopyStatusString = Localizer.Format(
                    RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_MAP_COPY_PROGRESS,
                    report.CopyProgressReport.CompleteCount,
                    report.CopyProgressReport.TotalItems,
                    report.CopyProgressReport.TotalBytesCompleted,
                    report.CopyProgressReport.TotalBytesExpected,
                    Localizer.GetPercent((float)report.CopyProgressReport.PercentComplete, 2));

                // The overall detail combines the download and copy counts and percentages in a
                // single string.
                Model.MapsOverallStatusString = Localizer.Format(
                    RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_MAP_OVERALL_PROGRESS_DETAIL,
                    report.DownloadProgressReport.CompleteCount,
                    report.DownloadProgressReport.TotalItems,
                    Localizer.GetPercent((float)report.DownloadProgressReport.PercentComplete, 2),
                    report.CopyProgressReport.CompleteCount,
                    report.CopyProgressReport.TotalItems,
                    Localizer.GetPercent((float)report.CopyProgressReport.PercentComplete, 2));
                if (report.IsComplete)
                {
                    Model.MapsUIStatus = MapSyncUIStatus.MapsComplete;
                }
            }
        }


        private void SyncAppEvents_NewStatusMessage(string format, params object[] args)
        {
            // Stopping the status animation first means this plain message replaces any animated
            // one.
            Model.StopStatusAnimation();
            Model.Status = string.Format(format, args);

            // Progress Bars
            DoMapsStatus(format, args);
        }

        private void SyncAppEvents_NewAppVersion(ApplicationInfo newAppVersion)
        {
            _uiThread.NamedSequencedRun("HandleAppUpdateAvailable", () => HandleAppUpdateAvailable(newAppVersion));
        }

        private void HandleAppUpdateAvailable(ApplicationInfo newAppVersion)
        {
            var window = AppUpdateWindow.CreateAndShow(this, newAppVersion);

            // A dialog closed without an answer gives a null DialogResult, which counts as no.
            if (UserWantsUpdate(window.DialogResult))
            {
                // Starts whatever newAppVersion.Location points to, then shuts this app down.
                Process.Start(newAppVersion.Location);
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // Declining a required update also shuts the app down; declining an optional one
            // leaves it running.
            if (newAppVersion.Required)
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        private bool UserWantsUpdate(bool? wantsUpdate)
        {
            return wantsUpdate ?? false;
        }

        private void SyncAppEvents_NewAnimatedMessage(string format, params object[] args)
        {
            Model.Status = string.Format(format, args);
            Model.StartStatusAnimation();
        }

        private void SyncAppEvents_HideAnyDialogs()
        {
            _uiThread.SequencedRun(() =>
            {
                // The Closed handler may already have cleared the property, so a null one means
                // nothing is open.
                if (BootloaderInstructions == null)
                {
                    return;
                }

                if (BootloaderInstructions.IsVisible)
                {
                    // Only a visible window is closed, but the property is cleared in both cases
                    // so ReceiveUrlImpl can open a new one.
                    BootloaderInstructions.Close();
                }

                BootloaderInstructions = null;
            });
        }

        private void SyncAppEvents_EnableSyncButton()
        {
            Model.EnableSync();
        }

        private void SyncAppEvents_BrickedDevice(FirmwareFlashResponse callback)
        {
            _uiThread.NamedSequencedRun("HandleBrickedDevice", () => HandleBrickedDevice(callback));
        }

        private void HandleBrickedDevice(FirmwareFlashResponse callback)
        {
            var result = MessageBox.Show(this, RESOURCES_SYNCAPP.SYNCAPP_MAIN_BRICKED_DEVICE_QUESTION, "",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Yes passes true to the engine's callback; No passes false.
            callback(result == MessageBoxResult.Yes);
        }

        private void SyncAppEvents_AskForDeviceColor()
        {
            _uiThread.NamedSequencedRun("AskForDeviceColor", AskForDeviceColor);
        }

        private void AskForDeviceColor()
        {
            var window = ColorWindow.CreateAndShow(this);

            // DeviceColor.None counts as cancelled, and the engine is not told.
            if (window.Color == DeviceColor.None)
            {
                return;
            }

            _syncAppEvents.SetDeviceType(window.Color);
        }

        private void SyncAppEvents_AskFor1XDeviceIMEI()
        {
            _uiThread.NamedSequencedRun("AskFor1XdeviceImei", AskFor1XdeviceImei);
        }

        private void AskFor1XdeviceImei()
        {
            var window = ImeiWindow.CreateAndShow(this);

            if (OkClicked(window.DialogResult))
            {
                // The IMEI is sent only when the dialog closed with OK.
                _syncAppEvents.SetIncomingIMEI(window.Imei.Value);
            }
        }

        private bool OkClicked(bool? okClicked)
        {
            return okClicked ?? false;
        }

        private void SyncAppEvents_DisableSyncButton()
        {
            Model.DisableSync();
        }

        private void SyncAppEvents_ShowLoginDialog(bool failedAuthentication, GotCredentials callback,
            AuthFailureModel failInfo = null)
        {
            // Captured by the lambda: it is read right after the call, so credentials are only
            // passed on if NamedSequencedRun has run the lambda before returning.
            Credentials creds = null;
            _uiThread.NamedSequencedRun("ShowLoginDialog", () =>
            {
                creds = ShowLoginDialog(failedAuthentication, failInfo);
            });

            // Null credentials, from a cancelled login or a message-only failure, mean the
            // callback is never invoked.
            if (creds != null)
            {
                callback(creds.User, creds.Password, creds.Save);
            }
        }

        private Credentials ShowLoginDialog(bool failedAuthentication, AuthFailureModel failInfo)
        {
            // Sync stays disabled after the login dialog until an EnableSyncButton event
            // re-enables it.
            Model.DisableSync();

            // We failed to even auth so show an error and return empty credentials
            if (failInfo != null && failInfo.ActionCode == AuthFailureModel.ActionCodeEnum.Message)
            {
                // An ActionCode of Message shows failInfo.DisplayMessage instead of the login
                // window; returning null stops the credentials callback.
                App.ShowError(failInfo.DisplayMessage);
                return null;
            }

            // The window's Credentials may be null, and the caller handles that.
            var window = LoginWindow.CreateAndShow(this, failedAuthentication, failInfo);
            return window.Credentials;
        }


        public void ReceiveUrl(string url)
        {
            ReceiveUrl(url, 0);
        }

        /// <summary>
        /// If SequencedRun throws, the call is repeated at once with no delay: tries 0 to 14 give
        /// 15 attempts, and after the fifteenth failure tries reaches 15, so the exception is
        /// logged at Debug and the URL is dropped.
        /// </summary>
        private void ReceiveUrl(string url, int tries)
        {
            // This is really primitive.
            // The issue is that we properly queue messages so that this fires after
            // the mainwindow is created and synced.
            try
            {
                // Exceptions from ReceiveUrlImpl reach this catch only if SequencedRun runs it
                // before returning.
                _uiThread.SequencedRun(() => ReceiveUrlImpl(url));
            }
            catch (Exception ex)
            {
                tries++;
                if (tries < 15)
                {
                    ReceiveUrl(url, tries);
                    return;
                }

                _log.Debug(ex);
            }
        }


        /// <summary>
        /// Ignores URLs that are blank, lack "imei=", arrive while instructions are already open,
        /// or arrive while a device is connected; otherwise the whole URL string, not just the
        /// number, goes to SetIncomingIMEI.
        /// </summary>
        private void ReceiveUrlImpl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            if (!url.Contains("imei="))
            {
                return;
            }

            if (BootloaderInstructions != null)
            {
                return;
            }

            if (_syncAppEvents.IsDeviceConnected())
            {
                return;
            }

            _syncAppEvents.SetIncomingIMEI(url);
            BootloaderInstructions = Bootloader1XInstructionsWindow.Create(this);
            BootloaderInstructions.Closed += BootloaderInstructions_Closed;
            // ShowDialog blocks until the window closes, and the Closed handler then clears the
            // property.
            BootloaderInstructions.ShowDialog();
        }

        private void BootloaderInstructions_Closed(object sender, EventArgs e)
        {
            BootloaderInstructions = null;
        }

        /// <summary>
        /// Non-null while bootloader instructions are open; set by ReceiveUrlImpl and cleared by
        /// the Closed handler and by HideAnyDialogs.
        /// </summary>
        public Window BootloaderInstructions { get; set; }

        public void StartSyncAppEvents()
        {
            _syncAppEvents.Start();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // While the engine has raised PreventExit, AllowExit is false and the close request is
            // cancelled.
            e.Cancel = !Model.AllowExit;

            base.OnClosing(e);
        }
    }
}
