/*
 * Picks a device manager by platform: the parameterless GetManager treats a backslash path
 * separator as Windows and anything else as OSX, then hands that to the overload. Only Windows
 * builds a manager, wiring a DeviceChangedEventWindows and a ConnectedDevices into DeviceManager;
 * OSX and any other value throw.
 */
using System;
using System.IO;
using AldeFen.Common.Devices.Usb.Windows;

namespace AldeFen.Common.Devices.Usb.Factory {
    public class DeviceManagerFactory {
        public static AldeFen.Common.Devices.Usb.Interfaces.IDeviceManager GetManager() {
            //Dynamically determine OS and return appropriate manager
            if (Path.DirectorySeparatorChar == '\\')
                return GetManager(Platform.WINDOWS);

            // Defaults to OSX as environment is unix based
            return GetManager(Platform.OSX);
        }

        public static Interfaces.IDeviceManager GetManager(Platform platform) {
            switch (platform) {
                case Platform.WINDOWS: 
                    return new DeviceManager(platform,
                        new DeviceChangedEventWindows(),
                        new ConnectedDevices());
                case Platform.OSX:
                    // The parameterless overload ends up here on any system whose path separator
                    // isn't a backslash.
                    throw new Exception("Compilation error: Mono was not defined for OSX");
                default:
                    throw new NotImplementedException(platform + " is not implemented.");
            }
        }
    }
}
