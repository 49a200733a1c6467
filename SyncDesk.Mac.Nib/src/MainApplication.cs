/*
 * An NSApplication subclass whose three constructors only forward their argument to the base
 * class; it adds no behaviour.
 */
using System;
using AppKit;
using Foundation;
using inReach.Sync.UI;

namespace SyncDesk.Mac.Nib
{
	public class MainApplication : NSApplication
	{
		#region Constructors

		// Called when created from unmanaged code
		public MainApplication (NSCoder coder) : base (coder)
		{
		}

		public MainApplication (NSObjectFlag t) : base (t)
		{
		}

		public MainApplication (IntPtr handle) : base (handle)
		{
		}

		#endregion
	}
}
