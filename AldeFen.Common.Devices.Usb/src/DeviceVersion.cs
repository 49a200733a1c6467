/*
 * Carries version fields read from a device and classifies its serial number and product name.
 * DeviceManager fills it with serial, firmware and product name.
 */
using System;
namespace AldeFen.Common.Devices.Usb
{
    /// <summary>
    /// This class moved to this location, as inReachSE is not available on mobile.
    /// </summary>
    public class DeviceVersion
    {
        public ulong gpsFwMemAddress;
        public String companyName, productName,
                      firmwareVer, gpsFirmware,
                      serialNum, extraInfo;

        public override string ToString()
        {
            return String.Format("[ *Device Version* product: \"{0}\" firmware: \"{1}\", serial: \"{2}\" ]", productName, firmwareVer, serialNum);
        }

        public Boolean BadImei()
        {
            long i;
            // A serial that fails to parse as a 64-bit integer counts as bad, such as null, empty
            // or "12AB". So does one that parses to zero, such as "000".
            if (!Int64.TryParse(serialNum, out i) || i == 0)
            {
                return true;
            }
            return false;
        }

        public Boolean NoImei()
        {
            return string.IsNullOrEmpty(serialNum) || BadImei();
        }

        public bool IsOffInReach3()
        {
            // The serial must be exactly fifteen zero characters as a string, and the product name
            // must contain INREACH 3 in any letter case.
            if (serialNum == "000000000000000" && productName != null && productName.ToUpper().Contains("INREACH 3"))
            {
                return true;
            }

            return false;
        }

        public bool IsIR3()
        {
            if (productName != null && productName.ToUpper().Contains("INREACH 3"))
                return true;

            return false;
        }

        public Boolean IsMini()
        {
            // "inReach Mini 2" matches, while "My inReach Mini" does not.
            if (productName != null && productName.ToLower().StartsWith("inreach mini"))
                return true;
            return false;
        }
    }
}
