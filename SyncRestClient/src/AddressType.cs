/*
 * Lists the kinds of address, each labelled through a StringValue attribute.
 */
using AldeFen.Common.Attributes;

namespace SyncRestClient
{
    public enum AddressType
    {
        [StringValue("")]
        AldeFenInternal = -1,
        [StringValue("Email")]
        Email = 0,
        /// <summary>
        /// SMS and inReach take 1 and 2 after Email, so no member has 3; Team takes 5 after IMEI.
        /// </summary>
        [StringValue("Phone")]
        SMS,
        [StringValue("inReach Address")]
        inReach,
        [StringValue("IMEI")]
        IMEI = 4,
        [StringValue("Team")]
        Team
    }
}
