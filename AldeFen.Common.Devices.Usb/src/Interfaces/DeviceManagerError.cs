/*
 * Callback signature that passes an Exception raised inside a device manager.
 */
using System;

namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public delegate void DeviceManagerError(Exception ex);
}
