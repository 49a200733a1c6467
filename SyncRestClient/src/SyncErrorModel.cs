/*
 * Error body type that most SyncRestClient calls pass as E. It holds a code, a message, a
 * description and a URL, and it can be built by JSON deserialization or from a code and
 * description.
 */
using System.Linq;
using System.Text;
using AldeFen.Common.Attributes;

namespace SyncRestClient {
    public class SyncErrorModel
    {
        public SyncErrorCode Code { get; set; }

        public string Description { get; set; }

        public string Message { get; set; }

        public string URL { get; set; }

        /// <summary>
        /// Deserialization uses this constructor and sets the properties from JSON, so Message
        /// comes from the body.
        /// </summary>
        public SyncErrorModel()
        {
        }

        public SyncErrorModel(SyncErrorCode code, string description)
            : this(code, description, null)
        {
        }

        public SyncErrorModel(SyncErrorCode code, string description, string url)
        {
            this.Code = code;
            // When built from a code, Message is filled from the code's GetStringValue, so the two
            // always match.
            this.Message = code.GetStringValue();
            this.Description = description;
            this.URL = url;
        }

        #region Base Overrides

        public override string ToString()
        {
            var builder = new StringBuilder();

            // A missing message or description prints as "[Empty]", for example "Message: [Empty],
            // Description: x, Code: ...".
            builder.Append("Message: ").Append(Message ?? "[Empty]").Append(", ");
            builder.Append("Description: ").Append(Description ?? "[Empty]").Append(", ");
            builder.Append("Code: ").Append(Code.ToString());

            return builder.ToString();
        }

        #endregion
    }
}
