using System;
using AppKit;
using Foundation;

namespace SyncDesk.Mac.Nib
{
	[Register ("BootLoaderWindow1x")]
	public class BootLoaderWindow1x : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public BootLoaderWindow1x (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public BootLoaderWindow1x (NSCoder coder) : base (coder)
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
