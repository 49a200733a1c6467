/*
 * Drives the main sync window. When the nib loads, it prepares a key-pair directory, creates the
 * Application object, subscribes to its events and sets up the start-up UI; Start later begins the
 * application's work. Most events raised by Application are moved to the main thread, where they
 * update the status text, sync button image, device picture and map-progress widgets, or open
 * alerts and secondary windows for IMEI, colour, firmware, updates and login. A
 * System.Threading.Timer animates the status text, queuing each tick back to the main thread, and
 * any non-map status message stops it. Dialog replies return to Application through callbacks or
 * its setter methods.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AppKit;
using Foundation;
using inReach.Sync;
using inReach.Sync.UI;
using log4net;
using Mono.Unix.Native;
using SyncRestClient;
using SyncRestClient.Models;

namespace SyncDesk.Mac.Nib
{
	[Register ("MainWindowController")]
	public partial class MainWindowController : NSWindowController
	{
		/// <summary>
		/// Created in AwakeFromNib; every event subscription and Start depend on it, so nothing may
		/// use it before the nib has loaded.
		/// </summary>
		private Application _app;
		private LoginWindowController _loginWindow;
		/// <summary>
		/// Non-null while the dotted status animation runs. AnimateText relies on this to start
		/// only one timer, and NewStatusText disposes it.
		/// </summary>
		private Timer _textAnimationTimer;
		/// <summary>
		/// Non-null while the bootloader instructions window is open. ReceiveUrl ignores new URLs
		/// until the window's WillClose handler clears it.
		/// </summary>
		private BootLoaderWindow1xController bootLoaderWindow;
		private static ILog log = LogManager.GetLogger (typeof (MainWindowController));

		public bool LoginWindowOpen { get; set; } = false;
		/// <summary>
		/// Holds the status text without the animated dots, so each tick can rebuild the label from
		/// it.
		/// </summary>
		private string SourceStatusText { get; set; }
		private int AnimationCounter { get; set; }

		public Application App {
			get { return _app; }
		}

		public override void AwakeFromNib ()
		{
			try
			{
				// The order matters: wireUpEvents subscribes to _app, so Application must exist
				// first. Any exception is logged and rethrown, so the caller still sees it.
				base.AwakeFromNib ();
				Localize ();
				TryFixCredentialsDir ();
				_app = new Application ();
				wireUpEvents ();
				ConfigStartUI ();
			}
			catch (Exception ex)
			{
				log.Error (ex);
				throw;
			}
		}
		
		private void Localize ()
		{
			Window.Title = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_MAIN_WINDOW_TITLE;
			LabelSyncButton.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_MAIN_SYNC_BUTTON_LABEL;
		}

		private void TryFixCredentialsDir ()
		{
			try
			{
				var userHome = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
				var monoKeys = Path.Combine (userHome, ".config/.mono/keypairs");
				if (!Directory.Exists (monoKeys))
				{
					Directory.CreateDirectory (monoKeys);
				}

				// S_IRWXU gives read, write and execute to the owner only.
				Syscall.chmod (monoKeys, FilePermissions.S_IRWXU);
			}
			catch (Exception ex)
			{
				// Failures are only logged, so a missing or unwritable directory does not stop
				// window setup.
				log.Error (ex);
			}
		}

		private void ConfigStartUI ()
		{
			Window.BackgroundColor = AppKit.NSColor.White;
			DeviceImage.Image = NSImage.ImageNamed ("inreachplaceholder.png");
			ImageSyncButton.Image = NSImage.ImageNamed ("SyncButton.jpg");
			DescriptionLabel.StringValue = string.Empty;
			// Passing initialize: true also sets the progress bar range and the skip button text
			// before hiding every map widget.
			ShowSyncMapsUI (false, initialize: true);
		}

		private void ShowSyncMapsUI (bool show, bool initialize = false)
		{
			if (initialize)
			{
				lblSyncMapsProgressDetail.StringValue = string.Empty;
				lblSyncMapsProgressOverall.StringValue = string.Empty;
				// The range is fixed at 0 to 100 here; NewStatusText writes OverallPercentComplete
				// straight into DoubleValue.
				pbSyncMapsProgress.MinValue = 0;
				pbSyncMapsProgress.MaxValue = 100;

				btnSkipMaps.Title = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_MAIN_MAP_SKIP_MAPS_BUTTON_TEXT;
			}

			lblSyncMapsProgressDetail.Hidden = !show;
			lblSyncMapsProgressOverall.Hidden = !show;
			pbSyncMapsProgress.Hidden = !show;
			btnSkipMaps.Hidden = !show;
		}

		public void wireUpEvents ()
		{
			// InvokeOnMainThread waits until the UI work finishes, so the thread raising the event
			// stays blocked while, for example, a modal alert is open.
			_app.AskFor1XDeviceIMEI += () => InvokeOnMainThread (() => AskForIMEI ());
			_app.AskForDeviceColor += () => InvokeOnMainThread (() => AskForDeviceColor ());
			_app.BrickedDevice += response => InvokeOnMainThread (() => ConfirmFirmwareFlash (response));
			_app.DisableSyncButton += () => {
				// The flag is set at once on the raising thread, while the button change is only
				// queued. Application therefore sees the new state before the button does.
				_app.SyncButtonPressEnabled = false;
				BeginInvokeOnMainThread (() => {
					SyncButton.Enabled = false;
				});
			};
			_app.EnableSyncButton += () => {
				_app.SyncButtonPressEnabled = true;
				BeginInvokeOnMainThread (() => {
					SyncButton.Enabled = true;
				});
			};
			_app.HideAnyDialogs += () => InvokeOnMainThread (() => {
				if (LoginWindowOpen && _loginWindow != null)
				{
					_loginWindow.Close ();
					_loginWindow = null;
				}
			});
			_app.NewAnimatedMessage += (message, args) => InvokeOnMainThread (() => AnimateText (message, args));
			_app.NewAppVersion += app => InvokeOnMainThread (() => UpdateAvailable (app));
			_app.ProductTypeChange += product => InvokeOnMainThread (() => {
				DeviceImage.Image = NSImage.ImageNamed (ProductTypeToImageName (product));
			});

			_app.NewStatusMessage += (format, args) => InvokeOnMainThread (() => NewStatusText (format, args));
			_app.ShowLoginDialog += (failedAuth, callback, failureInfo) => InvokeOnMainThread (() => invokeLoginDialog (failedAuth, callback, failureInfo));
			_app.ShowSyncSuccess += () => InvokeOnMainThread (() => {
				SyncButton.Enabled = true;
				App.SyncButtonPressEnabled = true;
				ImageSyncButton.Image = NSImage.ImageNamed ("SuccessButton.jpg");
			});
			_app.ShowUnassignedDevice += () => InvokeOnMainThread (() => UnassignedDeviceWarning ());
			_app.StartAnimation += () => InvokeOnMainThread (() => StartAnimation ());
			_app.StopAnimation += () => InvokeOnMainThread (() => StopAnimation ());
			_app.SyncButtonLabel += (message, args) => InvokeOnMainThread (() => {
				LabelSyncButton.StringValue = string.Format (message, args);
			});
			_app.UpdateDescriptionMarkup += () => InvokeOnMainThread (() => {
				if (DescriptionLabel == null)
				{
					return;
				}

				var text = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_MAIN_UPDATE_DESCRIPTION;
				if (!string.IsNullOrEmpty (_app.ConnectedEnvironment))
				{
					// With ConnectedEnvironment "X", the label reads the localized description
					// followed by " [Connected to X] ".
					text += " [Connected to " + _app.ConnectedEnvironment + "] ";
				}

				DescriptionLabel.StringValue = text;
			});
			_app.EnvironmentChanged += () => {
			};
			_app.ShowLoginMenuItem += () => {
			};
			_app.ShowLogoutMenuItem += () => {
			};
			SyncButton.Activated += (sender, e) => {
				_app.SyncButtonPressed ();
			};

			btnSkipMaps.Activated += (sender, e) => {
				_app.SkipMapsButtonPressed ();
			};
		}
		
		public string ProductTypeToImageName (ProductType pt)
		{
			// Unknown product types fall back to the same placeholder image that ConfigStartUI
			// shows at start.
			switch (pt)
			{
				case ProductType.Explorer3:
					return "inreachexplorerplus.png";
				case ProductType.OneX:
					return "inreach.png";
				case ProductType.SE:
					return "inreachse.png";
				case ProductType.Explorer:
					return "inreachexplorer.png";
				case ProductType.SE3:
					return "inreachseplus.png";
				case ProductType.Mini:
					return "InReachMini.png";
				default:
					return "inreachplaceholder.png";
			}
		}
		
		public void NewStatusText (string format, params object[] args)
		{
			// A map report is recognised only when args has at least two entries and args[1] is
			// exactly MapsProgressReport. A subclass would fail the GetType check and be treated
			// as plain text.
			var containsMapProgress = args != null && args.Length > 1 && (args[1] != null && args[1].GetType () == typeof (MapsProgressReport));
			var cancelled = _app.UserCancelledMaps ();

			if (containsMapProgress)
			{
				var report = args[1] as MapsProgressReport;

				var statusDetail = inReach.Sync.Resources.Localizer.Format (inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_MAP_OVERALL_PROGRESS_DETAIL, report.DownloadProgressReport.CompleteCount, report.DownloadProgressReport.TotalItems, inReach.Sync.Resources.Localizer.GetPercent ((float) report.DownloadProgressReport.PercentComplete),
					report.CopyProgressReport.CompleteCount, report.CopyProgressReport.TotalItems, inReach.Sync.Resources.Localizer.GetPercent ((float) report.CopyProgressReport.PercentComplete));
				var statusOverall = inReach.Sync.Resources.Localizer.Format (inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_MAP_OVERALL_PROGRESS, inReach.Sync.Resources.Localizer.GetPercent ((float) report.OverallPercentComplete));

				// A finished report hides the map widgets and returns, leaving the status label
				// untouched.
				if (report.IsComplete)
				{
					ShowSyncMapsUI(false);
					return;
				}

				// Once the user has cancelled maps, the widgets stay hidden and their values are
				// not updated. In every map case the format string is ignored.
				ShowSyncMapsUI (show: !cancelled);

				if (!cancelled)
				{
					lblSyncMapsProgressDetail.StringValue = statusDetail;
					lblSyncMapsProgressOverall.StringValue = statusOverall;
					pbSyncMapsProgress.DoubleValue = report.OverallPercentComplete;
				}

				return;
			}

			// Plain text stops any running dot animation and resets the counter, so the next
			// animation starts at one dot.
			if (_textAnimationTimer != null)
			{
				_textAnimationTimer.Dispose ();
				_textAnimationTimer = null;
			}
			SyncStatusLabel.StringValue = SourceStatusText = string.Format (format, args);
			AnimationCounter = 0;
		}

		public void AnimateText (string format, params object[] args)
		{
			SourceStatusText = string.Format (format, args);
			// A call made while animating only replaces the base text; the running timer picks it
			// up on its next tick.
			if (_textAnimationTimer != null)
			{
				return;
			}

			_textAnimationTimer = new Timer (animateCallback);
			// The first tick comes after 500 ms, then every 500 ms, on a thread-pool thread.
			_textAnimationTimer.Change (500, 500);
		}

		public void animateCallback (object state)
		{
			// Ticks arrive off the main thread, so the label and counter are touched only inside
			// InvokeOnMainThread.
			InvokeOnMainThread (() => {
				AnimationCounter++;
				SyncStatusLabel.StringValue = SourceStatusText + (new string ('.', AnimationCounter));

				// The counter runs 1, 2, 3, 4 and then resets. The label therefore shows one to
				// four dots, completing a cycle every two seconds.
				if (AnimationCounter > 3)
				{
					AnimationCounter = 0;
				}
			});
		}
		
		public void UnassignedDeviceWarning ()
		{
			var alert = new NSAlert {
				AlertStyle = NSAlertStyle.Informational
			};
			alert.AddButton (inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_OK_BUTTON);
			alert.MessageText = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_MAIN_UNASSIGNED_DEVICE_ERROR;
			alert.RunModal ();
		}

		private static void ConfirmFirmwareFlash (FirmwareFlashResponse response)
		{
			var alert = new NSAlert
			{
				MessageText = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_MAIN_CONFIRM_FIRMWARE_FLASH,
				AlertStyle = NSAlertStyle.Warning
			};
			alert.AddButton (inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_OK_BUTTON);
			alert.AddButton (inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_CANCEL_BUTTON);
			var selected = alert.RunModal ();
			log.Debug ("Re-install response: " + selected);
			// NSAlert returns 1000 for the first added button, here OK; Cancel or any other result
			// passes false.
			response (selected == 1000);
		}

		public void AskForIMEI ()
		{
			var imeiDialog = new IMEIInputDialogController ();
			// Non-modal: this returns at once, and the IMEI arrives later through GotIMEI, which
			// forwards it to Application on the main thread.
			imeiDialog.Window.MakeKeyAndOrderFront (this);
			imeiDialog.Window.Center ();
			imeiDialog.GotIMEI += imei => {
				InvokeOnMainThread (() => {
					App.SetIncomingIMEI (imei);
				});
			};
		}

		public void AskForDeviceColor ()
		{
			var colorWindow = new ColorSelector1xController ();
			// Like the IMEI dialog, this window is non-modal, and the chosen colour reaches
			// Application through ColorChosen.
			colorWindow.Window.MakeKeyAndOrderFront (this);
			colorWindow.Window.Center ();
			colorWindow.ColorChosen += color => {
				InvokeOnMainThread (() => {
					App.SetDeviceType (color);
				});
			};
		}

		public void UpdateAvailable (ApplicationInfo appInfo)
		{
			var updateWindow = new AppUpdateWindowController (appInfo);
			updateWindow.Window.MakeKeyAndOrderFront (this);
			updateWindow.Window.Center ();
			// Ignoring a required update closes the main window.
			updateWindow.IgnoredRequiredUpdate += (sender, e) => Close ();
			updateWindow.InstallUpdate += (sender, e) =>
			{
				//tried getting the specific zip package to download but it seems the zip is actually a compressed folder
				//which then needs to be installed manually, so instead will just load app web page and let user take it from there.
				System.Diagnostics.Process.Start (appInfo.Location); 
				Close ();
			};
			// Execution blocks here in a modal session until it ends; after that the update window
			// is closed.
			NSApplication.SharedApplication.RunModalForWindow (updateWindow.Window);
			updateWindow.Close ();
		}

		public bool AnimatingNow { get; set; }

		public void StartAnimation ()
		{
			// The guard keeps the GIF from being reloaded while it is running. StopAnimation has
			// no guard and always restores the static image.
			if (AnimatingNow)
			{
				return;
			}

			ImageSyncButton.Animates = true;
			ImageSyncButton.Image = NSImage.ImageNamed ("SyncAnimation.gif");
			AnimatingNow = true;
		}

		public void StopAnimation ()
		{
			AnimatingNow = false;
			ImageSyncButton.Animates = false;
			ImageSyncButton.Image = NSImage.ImageNamed ("SyncButton.jpg");
		}

		public void invokeLoginDialog (bool failedAuth, inReach.Sync.UI.GotCredentials callback, AuthFailureModel failureInfo)
		{
			// Only one login window can be open at a time; further requests are dropped and their
			// callback is never called.
			if (LoginWindowOpen)
			{
				return;
			}

			// A failure whose action is Message shows only an alert and returns, without opening
			// the login window or calling the callback.
			if (failureInfo != null && failureInfo.ActionCode == AuthFailureModel.ActionCodeEnum.Message)
			{
				var alert = new NSAlert
				{
					MessageText = failureInfo.DisplayMessage,
					AlertStyle = NSAlertStyle.Warning,
				};
				alert.AddButton (inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_OK_BUTTON);
				alert.RunModal ();
				return;
			}

			LoginWindowOpen = true;
			var loginWindow = new LoginWindowController ();
			// Accessing Window loads the nib, so Localize has already run and SetErrorMessage
			// below replaces the default invalid-credentials text. Init then shows that label only
			// when failedAuth is true.
			loginWindow.Window.MakeKeyAndOrderFront (this);
			loginWindow.Window.Center ();
			if (failureInfo != null && !string.IsNullOrEmpty(failureInfo.DisplayMessage))
			{
				loginWindow.SetErrorMessage(failureInfo.DisplayMessage);
			}
			loginWindow.Init (failedAuth, callback, () => {
				// Runs on every close of the login window, after the credentials callback if Login
				// was pressed. If Application still holds no credentials, the main window closes
				// too.
				if (App.Credentials.AreEmpty)
				{
					Close (); //close if there isn't a successful login
				}

				LoginWindowOpen = false;
				loginWindow = null;
			});
		}

		/// <summary>
		/// A URL with imei= gives the 1.x unit's IMEI and opens the bootloader instructions, unless
		/// they are open already or a unit is connected.
		/// </summary>
		public void ReceiveUrl (string url)
		{
			// For example, a string containing "imei=" passes only when no instructions window is
			// open and no device is connected; anything else is ignored.
			if (string.IsNullOrEmpty (url) || !url.Contains ("imei=") || bootLoaderWindow != null || _app.IsDeviceConnected ())
			{
				return;
			}

			// The whole URL string is passed on, not just the value after imei=.
			_app.SetIncomingIMEI (url);
			Show1XBootInstructions ();
			// Clearing the field when the window closes lets a later URL open the instructions
			// again.
			bootLoaderWindow.Window.WillClose += (sender, e) => bootLoaderWindow = null;
		}

		public void Show1XBootInstructions ()
		{
			bootLoaderWindow = new BootLoaderWindow1xController ();
			bootLoaderWindow.Window.MakeKeyAndOrderFront (this);
			bootLoaderWindow.Window.Center ();
		}

		#region Constructors

		// Called when created from unmanaged code
		public MainWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		public void Start ()
		{
			// _app is created in AwakeFromNib, so Start must be called after the nib has loaded.
			_app.Start ();
		}

		#endregion

		//strongly typed window accessor
		public new MainWindow Window {
			// The cast throws if the loaded window is not a MainWindow.
			get { return (MainWindow)base.Window; }
		}
	}
}
