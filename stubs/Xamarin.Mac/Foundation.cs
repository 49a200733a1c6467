// Stand-in for Xamarin.Mac's Foundation, ObjCRuntime and CoreGraphics (not to be had here): only the
// types and members the Mac app calls, plain; nothing reaches Cocoa, and main-thread calls run at once.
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
		/// <summary>
		/// Runs the action before returning, unlike Foundation, which queues it for the main thread
		/// and returns at once.
		/// </summary>
		public void BeginInvokeOnMainThread (Action action) { action (); }
		public void Dispose () { }
	}

	public class NSCoder : NSObject { }
	public class NSDictionary : NSObject { }
	public class NSNotification : NSObject { }
	public class NSAppleEventDescriptor : NSObject
	{
		public string StringValue { get; set; }
		public NSAppleEventDescriptor ParamDescriptorForKeyword (uint keyword) { return null; }
	}

	public enum AEEventClass : uint { Internet = 0x4755524c }
	public enum AEEventID : uint { GetUrl = 0x4755524c }

	public class NSAppleEventManager : NSObject
	{
		public static NSAppleEventManager SharedAppleEventManager { get; } = new NSAppleEventManager ();
		/// <summary>
		/// Registers nothing here, so no event ever reaches the handler.
		/// </summary>
		public void SetEventHandler (NSObject handler, ObjCRuntime.Selector handleEventSelector, AEEventClass eventClass, AEEventID eventID) { }
	}
}

namespace ObjCRuntime
{
	public class Selector
	{
		public Selector (string name) { }
	}
}

namespace CoreGraphics
{
	public struct CGRect
	{
	}
}
