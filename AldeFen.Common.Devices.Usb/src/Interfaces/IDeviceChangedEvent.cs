using System;

namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public interface IDeviceChangedEvent
    {
        /// <summary>
        /// Delivers a path plus an added/removed flag for each change.
        /// </summary>
        event DeviceChangedHandler DeviceChange;

        /// <summary>
        /// Determines if device change events should be pushed to eventhandlers.
        /// </summary>
        Boolean RaiseEvents { get; set; }

        /// <summary>
        /// Declared here directly instead of inheriting IDisposable, so a using block only accepts
        /// an expression whose static type is the class or IDisposable.
        /// </summary>
        void Dispose();
    }
}
