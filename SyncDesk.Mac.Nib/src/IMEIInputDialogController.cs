/*
 * Nib-loaded dialog that asks for an IMEI. AwakeFromNib fills in the localized labels and hides
 * the invalid-IMEI warning, and WindowDidLoad wires Cancel to close the window and OK to Ok. Ok
 * checks the text: valid input goes unchanged to GotIMEI and closes the window, while invalid
 * input shows the warning and leaves the dialog open for another try.
 */
using System;
using AppKit;
using Foundation;
using inReach.Sync.Resources;

namespace SyncDesk.Mac.Nib
{
	public partial class IMEIInputDialogController : NSWindowController
	{
		private const long MIN_IMEI = 100000000000000L; // 15 digits

		public event GotIMEIHandler GotIMEI;

		#region Constructors

		// Called when created from unmanaged code
		public IMEIInputDialogController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public IMEIInputDialogController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public IMEIInputDialogController () : base ("IMEIInputDialog")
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
			Window.Title = RESOURCES_SYNCAPP.SYNCAPP_IMEI_INPUT_WINDOW_TITLE;
			Window.BackgroundColor = NSColor.White;
			IMEIFieldLabel.StringValue = RESOURCES_SYNCAPP.SYNCAPP_IMEI_INPUT_IMEI_FIELD_LABEL;
			LabelInvalidIMEI.StringValue = RESOURCES_SYNCAPP.SYNCAPP_IMEI_INPUT_IMEI_INVALID;
			LabelInvalidIMEI.Hidden = true;
			CancelButton.Title = RESOURCES_SYNCAPP.SYNCAPP_CANCEL_BUTTON;
			OkButton.Title = RESOURCES_SYNCAPP.SYNCAPP_OK_BUTTON;
		}

		public override void WindowDidLoad ()
		{
			base.WindowDidLoad ();
			CancelButton.Activated += (sender, e) => Close ();
			OkButton.Activated += (sender, e) => Ok ();
		}

		public void Ok ()
		{
			string imei = IMEIField.StringValue;
			if (!IsValid (imei))
			{
				LabelInvalidIMEI.Hidden = false;
				return;
			}

			if (GotIMEI != null)
			{
				GotIMEI (imei);
			}
			Close ();
		}

		private static bool IsValid (string imei)
		{
			if (string.IsNullOrWhiteSpace (imei))
			{
				return false;
			}

			long value;
			if (!long.TryParse (imei, out value))
			{
				return false;
			}

			// There is only a lower bound. For example, 123456789012345 (15 digits) passes,
			// 99999999999999 (14 digits) fails, and a longer number passes as long as it fits in a
			// long.
			return value >= MIN_IMEI;
		}
	}
}
