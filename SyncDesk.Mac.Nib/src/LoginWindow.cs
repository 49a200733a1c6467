using System;
using AppKit;
using Foundation;

namespace SyncDesk.Mac.Nib
{
	[Register ("LoginWindow")]
	public class LoginWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public LoginWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public LoginWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
