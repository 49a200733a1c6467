namespace SyncDesk.Mac.Nib
{
	[Foundation.Register ("AppUpdateWindowController")]
	partial class AppUpdateWindowController
	{
		[Foundation.Outlet]
		AppKit.NSButton CancelButton { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField UpdateDescription { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton UpdateButton { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (CancelButton != null) {
				CancelButton.Dispose ();
				CancelButton = null;
			}

			if (UpdateDescription != null) {
				UpdateDescription.Dispose ();
				UpdateDescription = null;
			}

			if (UpdateButton != null) {
				UpdateButton.Dispose ();
				UpdateButton = null;
			}
		}
	}
}
