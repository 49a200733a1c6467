using Foundation;
using AppKit;

namespace SyncDesk.Mac.Nib
{
    partial class BootLoaderWindow1xController
    {
        [Outlet]
        AppKit.NSButton ButtonDone { get; set; }

        [Outlet]
        AppKit.NSTextField InstructionHeader { get; set; }

        [Outlet]
        AppKit.NSTextField StepFour { get; set; }

        [Outlet]
        AppKit.NSTextField StepOne { get; set; }

        [Outlet]
        AppKit.NSTextField StepThree { get; set; }

        [Outlet]
        AppKit.NSTextField StepTwo { get; set; }

        void ReleaseDesignerOutlets ()
        {
            if (InstructionHeader != null) {
                InstructionHeader.Dispose ();
                InstructionHeader = null;
            }

            if (StepOne != null) {
                StepOne.Dispose ();
                StepOne = null;
            }

            if (StepTwo != null) {
                StepTwo.Dispose ();
                StepTwo = null;
            }

            if (StepThree != null) {
                StepThree.Dispose ();
                StepThree = null;
            }

            if (StepFour != null) {
                StepFour.Dispose ();
                StepFour = null;
            }

            if (ButtonDone != null) {
                ButtonDone.Dispose ();
                ButtonDone = null;
            }
        }
    }
}
