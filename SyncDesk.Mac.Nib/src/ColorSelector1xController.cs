/*
 * Nib-loaded dialog that asks which device color the unit is. AwakeFromNib puts the localized
 * title and description on a white window, and WindowDidLoad hooks up the Green and Blue buttons.
 * Either click hands that color to ColorChosen and then closes the window.
 */
using System;
using AppKit;
using Foundation;
using inReach.Sync;
using inReach.Sync.Resources;

namespace SyncDesk.Mac.Nib
{
	public partial class ColorSelector1xController : NSWindowController
	{
		public event ColorChosenHandler ColorChosen;

		#region Constructors

		// Called when created from unmanaged code
		public ColorSelector1xController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ColorSelector1xController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public ColorSelector1xController () : base ("ColorSelector1x")
		{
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
			Window.Title = RESOURCES_SYNCAPP.SYNCAPP_DEVICETYPE_WINDOW_TITLE;
			Window.BackgroundColor = NSColor.White;
			DescriptionLabel.StringValue = RESOURCES_SYNCAPP.SYNCAPP_DEVICETYPE_CHOICE_DESCRIPTION;
		}

		public override void WindowDidLoad ()
		{
			base.WindowDidLoad ();
			ButtonGreen.Activated += (sender, e) => Choose (DeviceColor.Green);
			ButtonBlue.Activated += (sender, e) => Choose (DeviceColor.Blue);
		}

		private void Choose (DeviceColor color)
		{
			// With no subscriber the choice is dropped, but the window still closes.
			if (ColorChosen != null)
			{
				ColorChosen (color);
			}
			Close ();
		}
	}
}
