/*
 * A button loaded from a nib that sets up mouse tracking when woken, then raises its own enter and
 * exit events and switches the cursor between pointing hand and arrow.
 */
using System;

using Foundation;
using AppKit;

namespace SyncDesk.Mac.Nib
{
	public delegate void MouseMoveEvent(NSEvent theEvent);

	[Register("SyncButtonClass")]
	public class SyncButtonClass : NSButton
	{
		public SyncButtonClass() { }

		public SyncButtonClass(IntPtr handle) : base(handle) { }

		public event MouseMoveEvent OnMouseEntered;
		public event MouseMoveEvent OnMouseExited;

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
			NSTrackingAreaOptions options =
				NSTrackingAreaOptions.ActiveInActiveApp
				| NSTrackingAreaOptions.MouseEnteredAndExited
				| NSTrackingAreaOptions.AssumeInside
				| NSTrackingAreaOptions.InVisibleRect;
			// Passing this as owner sends enter and exit events to the overrides below, and
			// InVisibleRect makes the area follow the visible rect rather than these Bounds.
			var track = new NSTrackingArea(Bounds, options, this, null);
			AddTrackingArea(track);
		}

		public override void MouseEntered(NSEvent theEvent)
		{
			if (OnMouseEntered != null)
			{
				OnMouseEntered(theEvent);
			}
			// Old cursor rects are cleared first, so only one rect covers Bounds.
			DiscardCursorRects();
			AddCursorRect(Bounds, NSCursor.PointingHandCursor);
			base.MouseEntered(theEvent);
		}

		public override void MouseExited(NSEvent theEvent)
		{
			if (OnMouseExited != null)
			{
				OnMouseExited(theEvent);
			}
			DiscardCursorRects();
			AddCursorRect(Bounds, NSCursor.ArrowCursor);
			base.MouseExited(theEvent);
		}

		public override void MouseUp(NSEvent theEvent)
		{
			base.MouseUp(theEvent);
		}
	}
}
