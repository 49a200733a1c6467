/*
 * Fetches sync information and the latest application version from a web service through
 * SyncRestClient. Every call builds a new client from the server address fixed at construction. A
 * ServerError is logged with its WebApiError payload when it has one, then rethrown to the caller.
 */
using System;
using SyncRestClient;
using log4net;
using AldeFen.Common.Attributes;

namespace inReach.Sync
{
    public class SyncWeb
    {
        protected static ILog _log = LogManager.GetLogger(typeof(SyncWeb));
        private string _server;

        public SyncWeb()
        {
            // The default server comes from the Production member of AccountApiServer, turned into
            // a string by EnumValues.GetStringValue.
            _server = EnumValues.GetStringValue(AccountApiServer.Production, null);
        }

        public SyncWeb(string server)
        {
            _server = server;
        }

        public SyncInfo GetSyncInfo(long? imei)
        {
            SyncRestClient.SyncRestClient webClient = new SyncRestClient.SyncRestClient(_server, null, null);

            try
            {
                SyncInfo syncInfo = webClient.GetSyncUrl(imei);
                if (syncInfo != null)
                    return syncInfo;
            }
            catch(ServerError ex)
            {
                var webApiError = ex.Error as WebApiError;
                if(webApiError != null)
                {
                    _log.Error(webApiError);
                }

                _log.Error(webApiError);
                throw;
            }

            // Reached only when the service answered with null; here that counts as failure,
            // unlike GetLatestSyncAppVersionInfo, which hands null back to its caller.
            throw new Exception(string.Format("No sync info was available for {0}", imei));
        }

        public ApplicationInfo GetLatestSyncAppVersionInfo(string application, string platform)
        {
            SyncRestClient.SyncRestClient webClient = new SyncRestClient.SyncRestClient(_server, null, null);

            try
            {
                ApplicationInfo res = webClient.GetLatestSyncAppVersionInfo(application, platform);
                if (res != null)
                    return res;
            }
            catch(ServerError ex)
            {
                // log the message
                var webApiError = ex.Error as WebApiError;
                if (webApiError != null)
                {
                    _log.Error(webApiError);
                }

                throw;
            }

            // Reached only when the service answered with null, so callers must handle a null
            // result.
            return null;
        }
    }
}
