/*
 * Lists sync error codes 1 to 5, each tied through LocalizedStringValue to a key in
 * RESOURCES_SYNCAPP, so the message comes from localized resources.
 */
using inReach.Sync.Resources;
using inReach.Sync.Resources.Attributes;

namespace SyncRestClient
{
    public enum SyncErrorCode
    {
        [LocalizedStringValue("SYNCAPP_UNEXPECTED_ERROR", typeof(RESOURCES_SYNCAPP))]
        InternalError = 1,
        /// <summary>
        /// The numbers differ from ErrorCode: AuthenticationError is 2 here and 3 there, so one
        /// enum cannot be cast into the other by value.
        /// </summary>
        [LocalizedStringValue("SYNCAPP_INVALID_USERNAME", typeof(RESOURCES_SYNCAPP))]
        AuthenticationError = 2,
        [LocalizedStringValue("SYNCAPP_UNKNOWN_IMEI", typeof(RESOURCES_SYNCAPP))]
        UnknownDeviceError = 3,
        [LocalizedStringValue("SYNCAPP_IMEI_DOESNT_BELONG", typeof(RESOURCES_SYNCAPP))]
        UnOwnedDeviceError = 4,
        [LocalizedStringValue("SYNCAPP_IMEI_NOT_ASSIGNED", typeof(RESOURCES_SYNCAPP))]
        UnassignedDeviceError = 5
    }
}
