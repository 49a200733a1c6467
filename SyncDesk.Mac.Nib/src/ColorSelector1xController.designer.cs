namespace SyncDesk.Mac.Nib
{
	[Foundation.Register ("ColorSelector1xController")]
	partial class ColorSelector1xController
	{
		[Foundation.Outlet]
		AppKit.NSButton ButtonBlue { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton ButtonGreen { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField DescriptionLabel { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (ButtonBlue != null) {
				ButtonBlue.Dispose ();
				ButtonBlue = null;
			}

			if (ButtonGreen != null) {
				ButtonGreen.Dispose ();
				ButtonGreen = null;
			}

			if (DescriptionLabel != null) {
				DescriptionLabel.Dispose ();
				DescriptionLabel = null;
			}
		}
	}
}
