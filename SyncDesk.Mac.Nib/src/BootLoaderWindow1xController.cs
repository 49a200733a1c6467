/*
 * Runs a bootloader instruction window loaded from the "BootLoaderWindow1x" nib, with a heading,
 * four numbered steps and a Done button. When the nib wakes, the controller fills every label and
 * the window title from the app's string resources, paints the background white, and wires Done to
 * close the window. Closing goes through Quit, which moves the Close call onto the main thread.
 */
using System;
using AppKit;
using CoreGraphics;
using log4net;
using Foundation;

namespace SyncDesk.Mac.Nib
{
    [Register("BootLoaderWindow1xController")]
    public partial class BootLoaderWindow1xController : NSWindowController
    {
        private ILog log = LogManager.GetLogger(typeof(BootLoaderWindow1xController));

        public event EventHandler CloseRequested;

        #region Constructors

        // Called when created from unmanaged code
        public BootLoaderWindow1xController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public BootLoaderWindow1xController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public BootLoaderWindow1xController () : base ("BootLoaderWindow1x")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}

        public override void AwakeFromNib()
        {
            try
            {
                base.AwakeFromNib();

                // Outlets are connected before AwakeFromNib runs, so Localize and the button
                // wiring below can use them.
                Localize();

                this.Window.BackgroundColor = NSColor.White;

                this.ButtonDone.Activated += CloseHandler;

            }
            catch (Exception e) 
            {
                // Failures are logged and not rethrown, so the window still opens with whatever
                // setup finished before the error.
                log.Error(e);
            }
            

        }

        void Localize()
        {
            this.Window.Title = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_BOOTLOADER_WINDOW_TITLE;

            this.InstructionHeader.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_BOOTLOADER_INSTRUCTION_HEADER;
            this.StepOne.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_BOOTLOADER_STEP_ONE;
            this.StepTwo.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_BOOTLOADER_STEP_TWO;
            this.StepThree.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_BOOTLOADER_STEP_THREE;
            this.StepFour.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_BOOTLOADER_STEP_FOUR;

            this.ButtonDone.StringValue = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_OK_BUTTON;
            // Title is the text an NSButton shows, and StringValue gets the same string.
            this.ButtonDone.Title = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_OK_BUTTON;
        }

        public void CloseHandler(object sender, EventArgs e)
        {
            Quit();
        }


        //strongly typed window accessor
        public new BootLoaderWindow1x Window
        {
            // The cast throws if the nib's window is not a BootLoaderWindow1x; during AwakeFromNib
            // that exception is caught and logged.
            get { return (BootLoaderWindow1x)base.Window; }
        }

        public void Quit()
        {
            // AppKit window calls belong on the main thread, so Quit can be called from any
            // thread.
            base.InvokeOnMainThread(() =>
            {
                this.Close();
            });
        }

        #endregion
    }
}
