/*
 * Shows a login window whose labels come from localized resources. It checks that email and
 * password are both non-empty, passes them with the save-credentials checkbox state to the
 * GotCredentials callback stored by Init, and then closes. Init must run before Login is pressed,
 * because DoLogin calls the stored callback directly. Any close of the window, whether from Quit
 * or a successful login, fires the closedCallback that Init hooks to WillClose.
 */
using System;
using log4net;

namespace SyncDesk.Mac.Nib
{
	public partial class LoginWindowController : AppKit.NSWindowController
	{
		private ILog _log = log4net.LogManager.GetLogger (typeof (LoginWindowController));

		#region Constructors

		// Called when created from unmanaged code
		public LoginWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Foundation.Export ("initWithCoder:")]
		public LoginWindowController (Foundation.NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public LoginWindowController () : base ("LoginWindow")
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			// Localize runs here because outlets are connected only once the nib has loaded. It
			// also fills the invalid-credentials label with its default text, which
			// SetErrorMessage can replace later.
			Localize ();
			Window.BackgroundColor = AppKit.NSColor.White;
		}

		public void SetErrorMessage (string message)
		{
			// Only the text changes; whether the label is visible is decided by the failedAuth
			// flag passed to Init.
			LabelInvalidCreds.StringValue = message;
		}

		private void Localize ()
		{
			Window.Title = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_WINDOW_TITLE;
			LoginDescription.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_WINDOW_DESCRIPTION;
			EmailFieldLabel.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_EMAIL_FIELD_LABEL;
			PasswordFieldLabel.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_PASSWORD_FIELD_LABEL;
			LabelInvalidCreds.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_INVALID_CREDENTIALS_ERROR;
			SaveCredentialsCheck.Title = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_SAVE_CREDENTIALS_FIELD_LABEL;
			SaveCredentialsCheck.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_SAVE_CREDENTIALS_FIELD_LABEL;
			QuitButton.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_QUIT_BUTTON;
			QuitButton.Title = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_QUIT_BUTTON;
			LoginButton.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_LOG_IN_BUTTON;
			LoginButton.Title = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_LOG_IN_BUTTON;
		}

		public override void WindowDidLoad ()
		{
			base.WindowDidLoad ();
			// Handlers are attached here, after the window has loaded, because the button outlets
			// exist only from that point.
			QuitButton.Activated += (sender, e) => Quit ();
			LoginButton.Activated += (sender, e) => DoLogin ();
		}

		public void Quit ()
		{
			Close ();
		}

		public void DoLogin ()
		{
			string username = EmailField.StringValue;
			string password = PasswordField.StringValue;
			// If either field is empty, a modal alert is shown and the method returns without
			// calling the callback or closing, so the window stays open for correction.
			if (string.IsNullOrEmpty (username) || string.IsNullOrEmpty (password))
			{
				AppKit.NSAlert alert = new AppKit.NSAlert {
					AlertStyle = AppKit.NSAlertStyle.Informational,
					MessageText = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_MISSING_USER_OR_PASSWORD
				};
				alert.RunModal ();
				return;
			}

			_log.Debug ("DoLogin -> Before Callback");
			// The checkbox becomes true only when its state is On.
			callback (username, password, SaveCredentialsCheck.State == AppKit.NSCellStateValue.On);
			_log.Debug ("DoLogin -> After Callback");
			// Close raises WillClose, so closedCallback always runs after the credentials callback
			// on this path.
			Close ();
			_log.Debug ("DoLogin -> Completed");
		}

		private inReach.Sync.UI.GotCredentials callback;

		public void Init (bool failedAuth, inReach.Sync.UI.GotCredentials callback, Action closedCallback)
		{
			// The error label is visible only when failedAuth is true.
			LabelInvalidCreds.Hidden = !failedAuth;
			this.callback = callback;
			// closedCallback runs on every close of the window, whichever button or action caused
			// it.
			Window.WillClose += (sender, e) => closedCallback ();
		}

		#endregion

		//strongly typed window accessor
		public new LoginWindow Window {
			get { return (LoginWindow)base.Window; }
		}
	}
}
