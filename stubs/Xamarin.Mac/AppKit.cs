// Stand-in for Xamarin.Mac's AppKit (not to be had here): only the types and members the Mac app
// calls, plain; no window, control or alert is ever shown.
using System;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public enum NSAlertStyle { Warning, Informational, Critical }
	public enum NSCellStateValue { Off, On }

	[Flags]
	public enum NSTrackingAreaOptions
	{
		MouseEnteredAndExited = 0x01,
		ActiveInActiveApp = 0x40,
		AssumeInside = 0x100,
		InVisibleRect = 0x200
	}

	public class NSEvent : NSObject { }
	public class NSColor : NSObject { public static NSColor White { get; } = new NSColor (); }
	/// <summary>
	/// Any name gives a new empty image here; AppKit gives null when no image has that name.
	/// </summary>
	public class NSImage : NSObject { public static NSImage ImageNamed (string name) { return new NSImage (); } }

	public class NSCursor : NSObject
	{
		public static NSCursor PointingHandCursor { get; } = new NSCursor ();
		public static NSCursor ArrowCursor { get; } = new NSCursor ();
	}

	public class NSTrackingArea : NSObject
	{
		public NSTrackingArea (CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo) { }
	}

	public class NSResponder : NSObject
	{
		public NSResponder () { }
		public NSResponder (IntPtr handle) { }
		public NSResponder (NSCoder coder) { }
		protected NSResponder (NSObjectFlag t) : base (t) { }

		public virtual void MouseEntered (NSEvent theEvent) { }
		public virtual void MouseExited (NSEvent theEvent) { }
		public virtual void MouseUp (NSEvent theEvent) { }
	}

	public class NSView : NSResponder
	{
		public NSView () { }
		public NSView (IntPtr handle) { }

		public bool Hidden { get; set; }
		public CGRect Bounds { get; set; }
		public void AddTrackingArea (NSTrackingArea trackingArea) { }
		public void AddCursorRect (CGRect rect, NSCursor cursor) { }
		public void DiscardCursorRects () { }
	}

	public class NSControl : NSView
	{
		public NSControl () { }
		public NSControl (IntPtr handle) { }

		public string StringValue { get; set; }
		public bool Enabled { get; set; }
		/// <summary>
		/// Handlers are dropped here, so none ever runs; in AppKit this is raised when the control
		/// sends its action.
		/// </summary>
		public event EventHandler Activated { add { } remove { } }
	}

	public class NSButton : NSControl
	{
		public NSButton () { }
		public NSButton (IntPtr handle) { }

		public string Title { get; set; }
		public NSCellStateValue State { get; set; }
	}

	public class NSTextField : NSControl { }
	public class NSSecureTextField : NSTextField { }

	public class NSImageView : NSControl
	{
		public NSImage Image { get; set; }
		public bool Animates { get; set; }
	}

	public class NSProgressIndicator : NSView
	{
		public double MinValue { get; set; }
		public double MaxValue { get; set; }
		public double DoubleValue { get; set; }
	}

	public class NSAlert : NSObject
	{
		public NSAlertStyle AlertStyle { get; set; }
		public string MessageText { get; set; }
		public NSButton AddButton (string title) { return new NSButton (); }
		/// <summary>
		/// Returns 0 at once; AppKit blocks until a button is pressed and returns its code, 1000
		/// for the first button added.
		/// </summary>
		public nint RunModal () { return 0; }
	}

	public class NSWindow : NSResponder
	{
		public NSWindow (IntPtr handle) { }
		public NSWindow (NSCoder coder) { }

		public string Title { get; set; }
		public NSColor BackgroundColor { get; set; }
		public event EventHandler WillClose { add { } remove { } }
		public void MakeKeyAndOrderFront (NSObject sender) { }
		public void Center () { }
		public void Close () { }
	}

	public class NSWindowController : NSResponder
	{
		public NSWindowController (IntPtr handle) { }
		public NSWindowController (NSCoder coder) { }
		public NSWindowController (string windowNibName) { }

		public NSWindow Window { get; set; }
		public virtual void WindowDidLoad () { }
		public void Close () { }
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching (NSNotification notification) { }
		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender) { return false; }
	}

	public class NSApplication : NSResponder
	{
		public NSApplication () { }
		public NSApplication (IntPtr handle) { }
		public NSApplication (NSCoder coder) { }
		protected NSApplication (NSObjectFlag t) : base (t) { }

		public static NSApplication SharedApplication { get; } = new NSApplication ();
		public NSApplicationDelegate Delegate { get; set; }
		public static void Init () { }
		/// <summary>
		/// Returns at once here; AppKit's runs the event loop and does not return.
		/// </summary>
		public static void Main (string[] args) { }
		public nint RunModalForWindow (NSWindow window) { return 0; }
		public void StopModal () { }
	}
}
