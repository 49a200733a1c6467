/*
 * Chooses a mass-storage manager the same way: a backslash path separator selects Windows and
 * anything else OSX. Windows gets a new MassStorageManager and OSX throws NotImplementedException.
 */
using System;
using System.IO;
using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Windows.MassStorage;


namespace AldeFen.Common.Devices.Usb.Factory {
    public static class MassStorageManagerFactory {
        public static AldeFen.Common.Devices.Usb.Interfaces.IMassStorageManager GetManager() {
            if (Path.DirectorySeparatorChar == '\\')
                return GetManager(Platform.WINDOWS);

            // Defaults to OSX as environment is unix based
            return GetManager(Platform.OSX);
        }

        public static IMassStorageManager GetManager(Platform platform) {
            switch (platform) {
                case Platform.WINDOWS:
                    return new MassStorageManager();
                case Platform.OSX:
                    throw new NotImplementedException("Compilation error: Mono was not defined for OSX");
            }
            // Values other than WINDOWS and OSX leave the switch and also get a new
            // MassStorageManager instead of an exception.
            return new AldeFen.Common.Devices.Usb.Windows.MassStorage.MassStorageManager();
        }
    }
}
