/*
 * Holds the body of a 401 response, which SendRequest reads into this type whatever error type the
 * caller asked for. It carries a display message, a reason code and an action code.
 */
namespace SyncRestClient.Models
{
    public class AuthFailureModel
    {
        public string DisplayMessage { get; set; }
        /// <summary>
        /// The numbers are set explicitly because the server sends the reason as a number, for
        /// example 4 for IncorrectUsername.
        /// </summary>
        public enum ReasonCodeEnum
        {
            GeneralError = 0,
            AccountLockedGeneral = 1,
            AccountLockedBilling = 2,
            EarthmateAppExpired = 3,
            IncorrectUsername = 4,
            IncorrectPassword = 5,
            LoginsAreBeingThrottled = 6,
            ProvisionedUserNeedsCreds = 7
        }
        public ReasonCodeEnum ReasonCode { get; set; }

        /// <summary>
        /// No explicit numbers are given, so these take the values 0 to 3 in the order listed.
        /// </summary>
        public enum ActionCodeEnum
        {
            Nothing,
            ShowLogin,
            DisableAutoSync,
            Message
        }
        public ActionCodeEnum ActionCode { get; set; }

    }
}
