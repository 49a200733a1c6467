namespace SyncDesk.Mac.Nib
{
	[Foundation.Register ("IMEIInputDialogController")]
	partial class IMEIInputDialogController
	{
		[Foundation.Outlet]
		AppKit.NSButton CancelButton { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField IMEIField { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField IMEIFieldLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField LabelInvalidIMEI { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton OkButton { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (CancelButton != null) {
				CancelButton.Dispose ();
				CancelButton = null;
			}

			if (IMEIField != null) {
				IMEIField.Dispose ();
				IMEIField = null;
			}

			if (IMEIFieldLabel != null) {
				IMEIFieldLabel.Dispose ();
				IMEIFieldLabel = null;
			}

			if (LabelInvalidIMEI != null) {
				LabelInvalidIMEI.Dispose ();
				LabelInvalidIMEI = null;
			}

			if (OkButton != null) {
				OkButton.Dispose ();
				OkButton = null;
			}
		}
	}
}
