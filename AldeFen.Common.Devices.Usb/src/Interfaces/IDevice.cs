using System;
using System.Linq;

namespace AldeFen.Common.Devices.Usb.Interfaces
{
    /// <summary>
    /// Represents a device that we can communicate with.  Could be a SPOT Gen3,
    /// A picturFrame, or something else entirely.
    /// </summary>
    public interface IDevice : IDisposable
    {
        /// <summary>
        /// Closes the device.
        /// </summary>
        void Close();
        
        /// <summary>
        /// The path to the device in the operating system
        /// e.g. // utf-8 device interface path used by CreateFile
        ///  \\?\hid#vid_045e&pid_3055#7232d4&01&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}
        ///   in which "045e" corresponds to the Microsoft Vendor ID
        ///   and "3055" corresponds to the Product ID of the Sidewinder precision Pro joystick.   
        ///   Implementations will change appropraitely, depending
        ///   on what is passed to CreateFile.
        /// </summary>
        string DevicePath { get; }

        /// <summary>
        /// Controls if read operations will be invoked on the device.  Set to
        /// false to desired users from reading the device.
        /// </summary>
        bool EnableInputReports { get; set; }

        /// <summary>
        /// Returns if the device is currently open.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Opens the device.
        /// </summary>
        void Open();

        /// <summary>
        /// The maxiumum size that can be sent to the device via WriteOutputReport();
        /// </summary>
        UInt32 OutputReportLength { get; }

        /// <summary>
        /// The Product ID for the device.
        /// </summary>
        UInt16 ProductID { get; }

        /// <summary>
        /// Reads an input report from the device.
        /// </summary>
        /// <param name="millisecondsTimeout"></param>
        /// <returns></returns>
        byte[] ReadInputReport(Int32 millisecondsTimeout);

        /// <summary>
        /// The Vendor ID for the device.
        /// </summary>
        UInt16 VendorID { get; }

        /// <summary>
        /// The version number of the device.
        /// </summary>
        UInt16 VersionNumber { get; }

        /// <summary>
        /// Writes an output report to the device.
        /// Throws a <see cref="AldeFen.Common.Devices.Usb.UsbException">UsbException</see> if there is a transmission error
        /// </summary>
        /// <param name="report">Buffer containing the report data to be written. Set the first byte of the buffer to 0 if no report ID is used by the device.
        /// </param>
        void WriteOutputReport(byte[] report, Int32 millisecondsTimeout);

        /// <summary>
        /// Separate from Open/Close; the shown contract gives no required order between the two
        /// pairs.
        /// </summary>
        void InitUsb();
        void CloseUsb();

        /// <summary>
        /// These three parts sit next to the single packed VersionNumber property above.
        /// </summary>
        UInt16 VersionMajor { get; }
        UInt16 VersionMinor { get; }
        UInt16 VersionRev { get; }
    }
}
