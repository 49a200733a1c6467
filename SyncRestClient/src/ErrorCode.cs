/*
 * Numbers error codes from 1 to 12 and pairs each with a readable message in a StringValue
 * attribute. Every value is set explicitly, so reordering members keeps their numbers.
 */
using AldeFen.Common.Attributes;

namespace SyncRestClient
{
    public enum ErrorCode
    {
        /// <summary>
        /// Numbering starts at 1, so a default ErrorCode holds 0 and matches no member.
        /// </summary>
        [StringValue("An unexpected error occurred")]
        InternalError = 1,
        [StringValue("Too many concurrent requests are being processed")]
        TooManyRequestsError = 2,
        [StringValue("Invalid username or password")]
        AuthenticationError = 3,
        [StringValue("The specified IMEI does not belong to the tenant")]
        UnknownDeviceError = 4,
        [StringValue("The specified user identifier does not belong to the owner")]
        UnknownUserError = 5,
        [StringValue("The message timestamp is invalid")]
        InvalidTimeStampError = 6,
        [StringValue("The user object contains invalid values")]
        InvalidUserError = 7,
        [StringValue("The device object contains invalid values")]
        InvalidDeviceError = 8,
        [StringValue("This method has not been implemented")]
        NotImplemented = 9,
        /// <summary>
        /// The message text of this entry is shown as it stands, with its wording unchanged.
        /// </summary>
        [StringValue("The specific plan was not belong to the owner")]
        UnknownPlanError = 10,
        [StringValue("The billing info object contains invalid values")]
        InvalidBillingInfoError = 11,
        [StringValue("The settings object contains invalid values")]
        InvalidSettingsError = 12
    }
}
