namespace SyncDesk.Mac.Nib
{
	partial class MainWindowController
	{
		[Foundation.Outlet]
		AppKit.NSButton btnSkipMaps { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField DescriptionLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSImageView DeviceImage { get; set; }

		[Foundation.Outlet]
		AppKit.NSImageView ImageSyncButton { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField LabelSyncButton { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField lblSyncMapsProgressDetail { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField lblSyncMapsProgressOverall { get; set; }

		[Foundation.Outlet]
		AppKit.NSView MainView { get; set; }

		[Foundation.Outlet]
		AppKit.NSProgressIndicator pbSyncMapsProgress { get; set; }

		[Foundation.Outlet]
		SyncButtonClass SyncButton { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField SyncStatusLabel { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (DescriptionLabel != null) {
				DescriptionLabel.Dispose ();
				DescriptionLabel = null;
			}

			if (DeviceImage != null) {
				DeviceImage.Dispose ();
				DeviceImage = null;
			}

			if (ImageSyncButton != null) {
				ImageSyncButton.Dispose ();
				ImageSyncButton = null;
			}

			if (LabelSyncButton != null) {
				LabelSyncButton.Dispose ();
				LabelSyncButton = null;
			}

			if (MainView != null) {
				MainView.Dispose ();
				MainView = null;
			}

			if (SyncButton != null) {
				SyncButton.Dispose ();
				SyncButton = null;
			}

			if (SyncStatusLabel != null) {
				SyncStatusLabel.Dispose ();
				SyncStatusLabel = null;
			}

			if (lblSyncMapsProgressOverall != null) {
				lblSyncMapsProgressOverall.Dispose ();
				lblSyncMapsProgressOverall = null;
			}

			if (lblSyncMapsProgressDetail != null) {
				lblSyncMapsProgressDetail.Dispose ();
				lblSyncMapsProgressDetail = null;
			}

			if (pbSyncMapsProgress != null) {
				pbSyncMapsProgress.Dispose ();
				pbSyncMapsProgress = null;
			}

			if (btnSkipMaps != null) {
				btnSkipMaps.Dispose ();
				btnSkipMaps = null;
			}
		}
	}
}
