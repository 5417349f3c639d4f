using System.Text.Encodings.Web;
using System.Text.Json;

namespace MelsaVel.Source.Service.AIChat
{
    /// <summary>
    /// The assistant's tool names and the limits its tools run under.
    /// </summary>
    public static class AIVendorConstant
    {
        public const string READ_QUERY_TOOL = "read_query";
        public const string EXECUTE_QUERY_TOOL = "execute_query";
        public const string CONNECTION_STATUS_TOOL = "connection_status";

        /// <summary>
        /// Tool rounds one question may take; the counter starts at 0.
        /// </summary>
        public const int FUNCTION_CALL_LIMIT = 10;

        /// <summary>
        /// Also the largest timeout a tool call may ask for (the tool schema says 1 to 300).
        /// </summary>
        public const int EXECUTE_QUERY_DEFAULT_TIMEOUT_SECONDS = 300;

        public const int EXECUTE_QUERY_DEFAULT_MAX_ROWS = 100;
        public const int EXECUTE_QUERY_MAX_ROWS = 1000;

        /// <summary>
        /// Tool results go back to the model as they are: non-ASCII text and SQL characters such
        /// as quotes and angle brackets are not escaped.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
    }
}
