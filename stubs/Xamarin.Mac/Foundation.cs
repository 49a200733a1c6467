// Stand-in for Xamarin.Mac's Foundation and CoreGraphics (not to be had here): only the types and
// members the Mac app calls, plain; nothing reaches Cocoa, and main-thread calls run at once.
using System;

namespace Foundation
{
	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name) { }
	}

	[AttributeUsage (AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute (string selector) { }
	}

	[AttributeUsage (AttributeTargets.Property)]
	public class OutletAttribute : Attribute
	{
	}

	public class NSObjectFlag
	{
	}

	public class NSObject : IDisposable
	{
		public NSObject () { }
		public NSObject (IntPtr handle) { }
		protected NSObject (NSObjectFlag t) { }

		public virtual void AwakeFromNib () { }
		public void InvokeOnMainThread (Action action) { action (); }
		public void BeginInvokeOnMainThread (Action action) { action (); }
		public void Dispose () { }
	}

	public class NSCoder : NSObject { }
	public class NSDictionary : NSObject { }
	public class NSNotification : NSObject { }
	public class NSAppleEventDescriptor : NSObject { }
}

namespace CoreGraphics
{
	public struct CGRect
	{
	}
}
