/*
 * Application delegate: when launching ends, it creates the main window controller, shows that
 * controller's window as the key window and starts it. It keeps the controller for the
 * MainWindowController property to return.
 */
using AppKit;
using Foundation;

namespace SyncDesk.Mac.Nib
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		MainWindowController mainWindowController;

		public MainWindowController MainWindowController {
			get { return mainWindowController; }
		}

		public override void DidFinishLaunching (NSNotification notification)
		{
			// Reading Window loads the nib, whose AwakeFromNib builds the Application that Start runs.
			mainWindowController = new MainWindowController ();
			mainWindowController.Window.MakeKeyAndOrderFront (this);
			mainWindowController.Start ();
		}

		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			// Returning true makes AppKit terminate the app as soon as its last window closes.
			return true;
		}
	}
}
