using System;
using System.Linq;
using AppKit;
using Foundation;
using inReach.Sync.UI;
using inReach.Sync.Utils;
using log4net;
using log4net.Config;
using log4net.Layout;
using log4net.Appender;
using ObjCRuntime;

namespace SyncDesk.Mac.Nib
{
	/// <summary>
	/// Receives get-URL Apple events and hands the event's URL (its direct object) to the Callback
	/// set by OsxCallback.
	/// </summary>
	public class UrlHandler : NSObject
	{
		// '----', the Apple event key of the direct object.
		const uint keyDirectObject = 0x2d2d2d2d;

		public Action<string> Callback { get; set; }

		static ILog log = log4net.LogManager.GetLogger (typeof (UrlHandler));
		[Export ("handleGetURLEvent:withReplyEvent:")]
		public void HandleUrl (NSAppleEventDescriptor descriptor, NSAppleEventDescriptor replyEvent)
		{
			log.MethodCalled ();
			Callback (descriptor.ParamDescriptorForKeyword (keyDirectObject).StringValue);
		}
	}

	class MainClass
	{
		private static ILog log;
		private static string[] _args;
		private static UrlHandler _handler;
		
		/// <summary>
		/// Logging is configured in the static constructor so it is ready before Main writes its
		/// first entry.
		/// </summary>
		static MainClass ()
		{
			log = LogManager.GetLogger (typeof (MainClass));
			XmlConfigurator.Configure ();
		}
		
		public static void BringToFrontThreadProc ()
		{
			// Mac UI runs on primary thread, no need for this
		}
		static void Main(string[] args)
		{
			log.Debug ("args: " + string.Join (",", args));
			_args = args;
			// Startup is coordinated through Synchronization; AfterStart eventually runs the Cocoa
			// main loop and does not return until the app quits.
			Synchronization.SyncedStartup (args, BeforeStart, ReceiveUrl, BringToFrontThreadProc, AfterStart, ShowError, OsxCallback);
		}

		private static void OsxCallback (Action<string> callback)
		{
			_handler = new UrlHandler ();
			_handler.Callback = callback;
			NSAppleEventManager.SharedAppleEventManager.SetEventHandler (_handler, new Selector ("handleGetURLEvent:withReplyEvent:"), AEEventClass.Internet, AEEventID.GetUrl);
		}

		private static void ShowError (string message, Exception ex)
		{
			log.Error (message, ex);
		}
		
		static void AfterStart ()
		{
			// NSApplication.Init must precede NSApplication.Main, which needs the stored
			// command-line arguments.
			NSApplication.Init ();
			NSApplication.SharedApplication.Delegate = new AppDelegate ();

			NSApplication.Main (_args);
		}

		private static void ReceiveUrl (string url)
		{
			log.MethodCalled ();
			// Queued, so a URL that launches the app arrives after DidFinishLaunching has created
			// the main window controller.
			NSApplication.SharedApplication.BeginInvokeOnMainThread (() => ((AppDelegate)NSApplication.SharedApplication.Delegate).MainWindowController.ReceiveUrl (url));
		}

		private static void BeforeStart ()
		{
			log.MethodCalled ();
		}
	}
}
