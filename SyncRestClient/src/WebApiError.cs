/*
 * Error body type used as E by GetLatestSyncAppVersionInfo and GetSyncUrl. It has a code, a
 * message taken from the code, a description and a URL.
 */
using AldeFen.Common.Attributes;
using System;
using System.Text;

namespace SyncRestClient
{
    /// <summary>
    /// This class is used by our Mobile Web Services to return error information
    /// to the client.
    /// </summary>
    public class WebApiError
    {
        public ErrorCode Code { get; set; }
        public string Message { get; set; }
        public string Description { get; set; }
        public string URL { get; set; }

        public WebApiError()
        {
            // JSON deserialization goes through this constructor, so a body without a Code keeps
            // InternalError.
            Code = ErrorCode.InternalError;
            Message = null;
            Description = null;
            URL = null;
        }

        public WebApiError(ErrorCode code, string description)
            : this(code, description, null)
        {
        }

        public WebApiError(ErrorCode code, string description, string url)
        {
            Code = code;
            // Message is derived from the code, so it always matches the code when the error is
            // built through these constructors.
            Message = code.GetStringValue();
            Description = description;
            URL = url;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Message "Not found" and description "x" give "Not found. x", then a new line with
            // "URL: " and the URL.
            sb.AppendFormat("{0}. {1}", Message, Description);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("URL: {0}\r\n", URL);


            return sb.ToString();
        }
    }
}
