/*
 * Maps each account API environment, from local host to production, to its base URL through a
 * StringValue attribute.
 */
using AldeFen.Common.Attributes;

namespace SyncRestClient
{
    public enum AccountApiServer
    {
        /// <summary>
        /// Only this entry uses plain HTTP with a port; the others use HTTPS.
        /// </summary>
        [StringValue("http://localhost:53540")]
        LocalHost = 0,

        [StringValue("https://account-api-dev.example")]
        Developer = 1,

        [StringValue("https://account-api-test.example")]
        Test = 2,

        [StringValue("https://account-api-stage.example")]
        Stage = 3,

        [StringValue("https://account-api.example")]
        Production = 4
    }
}
