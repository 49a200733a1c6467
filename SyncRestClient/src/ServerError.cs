/*
 * Exception that carries the deserialized error body of a failed request and the request URL.
 * SendRequest fills Error with an AuthFailureModel for a 401 or with the caller's error type
 * otherwise.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;

namespace SyncRestClient
{
    public class ServerError : Exception
    {
        public object Error { get; private set; }

        public string Url { get; private set; }

        /// <summary>
        /// No message is passed to the base Exception, so Message is the default text and the
        /// details are in Error and ToString.
        /// </summary>
        public ServerError(object error, string url = null)
        {
            Error = error;
            Url = url;
        }


        #region Overrides

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("URL: ").AppendLine(Url ?? "Unknown");
            sb.Append("\t");
            // When there is no error body, this falls back to the standard exception text.
            sb.AppendLine(Error == null ? base.ToString() : Error.ToString());

            return sb.ToString();
        }

        #endregion
    }
}
