namespace SyncDesk.Mac.Nib
{
	[Foundation.Register ("LoginWindowController")]
	partial class LoginWindowController
	{
		[Foundation.Outlet]
		AppKit.NSTextField EmailField { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField EmailFieldLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField LabelInvalidCreds { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton LoginButton { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField LoginDescription { get; set; }

		[Foundation.Outlet]
		AppKit.NSView MainView { get; set; }

		[Foundation.Outlet]
		AppKit.NSSecureTextField PasswordField { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField PasswordFieldLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton QuitButton { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton SaveCredentialsCheck { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (LoginDescription != null) {
				LoginDescription.Dispose ();
				LoginDescription = null;
			}

			if (EmailFieldLabel != null) {
				EmailFieldLabel.Dispose ();
				EmailFieldLabel = null;
			}

			if (PasswordFieldLabel != null) {
				PasswordFieldLabel.Dispose ();
				PasswordFieldLabel = null;
			}

			if (EmailField != null) {
				EmailField.Dispose ();
				EmailField = null;
			}

			if (LabelInvalidCreds != null) {
				LabelInvalidCreds.Dispose ();
				LabelInvalidCreds = null;
			}

			if (LoginButton != null) {
				LoginButton.Dispose ();
				LoginButton = null;
			}

			if (MainView != null) {
				MainView.Dispose ();
				MainView = null;
			}

			if (PasswordField != null) {
				PasswordField.Dispose ();
				PasswordField = null;
			}

			if (QuitButton != null) {
				QuitButton.Dispose ();
				QuitButton = null;
			}

			if (SaveCredentialsCheck != null) {
				SaveCredentialsCheck.Dispose ();
				SaveCredentialsCheck = null;
			}
		}
	}
}
