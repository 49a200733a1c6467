using System;
using AppKit;
using Foundation;
using inReach.Sync.Resources;
using SyncRestClient;

namespace SyncDesk.Mac.Nib
{
	public partial class AppUpdateWindowController : NSWindowController
	{
		private ApplicationInfo _appInfo;

		public event EventHandler IgnoredRequiredUpdate;
		public event EventHandler InstallUpdate;

		#region Constructors

		// Called when created from unmanaged code
		public AppUpdateWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public AppUpdateWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public AppUpdateWindowController (ApplicationInfo appInfo) : base ("AppUpdateWindow")
		{
			_appInfo = appInfo;
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			Window.BackgroundColor = NSColor.White;
			if (_appInfo.Required)
			{
				Window.Title = RESOURCES_SYNCAPP.SYNCAPP_UPDATE_WINDOW_REQUIRED_TITLE;
				UpdateDescription.StringValue = string.Format (RESOURCES_SYNCAPP.SYNCAPP_UPDATE_REQUIRED_DESCRIPTION, _appInfo.Version);
				CancelButton.Title = RESOURCES_SYNCAPP.SYNCAPP_QUIT_BUTTON;
			}
			else
			{
				Window.Title = RESOURCES_SYNCAPP.SYNCAPP_UPDATE_WINDOW_OPTIONAL_TITLE;
				UpdateDescription.StringValue = string.Format (RESOURCES_SYNCAPP.SYNCAPP_UPDATE_OPTIONAL_DESCRIPTION, _appInfo.Version);
				CancelButton.Title = RESOURCES_SYNCAPP.SYNCAPP_UPDATE_NOT_NOW_BUTTON;
			}
			UpdateButton.Title = RESOURCES_SYNCAPP.SYNCAPP_UPDATE_UPDATE_BUTTON;
		}

		public override void WindowDidLoad ()
		{
			base.WindowDidLoad ();
			UpdateButton.Activated += (sender, e) => End (InstallUpdate);
			// Not now only ends the modal session; Quit, for a required update, also tells the caller.
			CancelButton.Activated += (sender, e) => End (_appInfo.Required ? IgnoredRequiredUpdate : null);
		}

		private void End (EventHandler handler)
		{
			if (handler != null)
			{
				handler (this, EventArgs.Empty);
			}
			NSApplication.SharedApplication.StopModal ();
		}
	}
}
