/*
 * Holds the data passed around when an AI model asks to run SQL: the approval request shown to the
 * user, the user's answer, and the arguments of a query tool call. AIQueryToolInput.Parse turns a
 * tool call's JSON arguments into an input. Its Sql and HasSql then pick the text to run and say
 * whether there is any.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Service.AIChat
{
    public class AIQueryApprovalRequest
    {
        public string StreamId { get; set; } = "";
        public string Query { get; set; } = "";
        public string Intent { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string ServerVersion { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public int TimeoutSeconds { get; set; } = 300;
        public int MaxRows { get; set; } = 100;
    }

    public class AIQueryApprovalResponse
    {
        public bool Approved { get; set; }
        public string Message { get; set; } = "";

        public static AIQueryApprovalResponse Approve(string message = "")
        {
            return new AIQueryApprovalResponse { Approved = true, Message = message };
        }

        public static AIQueryApprovalResponse Reject(string message)
        {
            return new AIQueryApprovalResponse { Approved = false, Message = message };
        }
    }

    public class AIQueryToolInput
    {
        public string Query { get; set; } = "";
        public string Script { get; set; } = "";
        public string Database { get; set; } = "";
        public int TimeoutSeconds { get; set; } = AIVendorConstant.EXECUTE_QUERY_DEFAULT_TIMEOUT_SECONDS;

        [JsonIgnore]
        public string? Sql => !string.IsNullOrWhiteSpace(Script) ? Script : Query;

        [JsonIgnore]
        public bool HasSql => !string.IsNullOrWhiteSpace(Sql);

        public static AIQueryToolInput Parse(string args)
        {
            // Blank or whitespace args are read as an empty object, so every field falls back to
            // its default. Malformed JSON makes JsonDocument.Parse throw.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(args) ? "{}" : args);
            var root = doc.RootElement;
            return new AIQueryToolInput
            {
                Query = JsonUtils.GetStringOrDefault(root, "query"),
                Script = JsonUtils.GetStringOrDefault(root, "script"),
                Database = JsonUtils.GetStringOrDefault(root, "database"),
                TimeoutSeconds = ClampTimeout(GetIntOrDefault(root, "time_out",
                    GetIntOrDefault(root, "timeout_seconds", AIVendorConstant.EXECUTE_QUERY_DEFAULT_TIMEOUT_SECONDS)))
            };
        }

        /// <summary>
        /// Keeps a timeout between 1 and EXECUTE_QUERY_DEFAULT_TIMEOUT_SECONDS, so 0 or a negative
        /// value becomes 1 and anything above the default becomes the default.
        /// </summary>
        public static int ClampTimeout(int timeoutSeconds)
        {
            return Math.Min(
                Math.Max(timeoutSeconds, 1),
                AIVendorConstant.EXECUTE_QUERY_DEFAULT_TIMEOUT_SECONDS
            );
        }

        /// <summary>
        /// Accepts a JSON number that fits in an Int32 or a string that int.TryParse accepts, such
        /// as "30". A fractional 3.5, an overflowing number, or any other kind returns
        /// defaultValue.
        /// </summary>
        private static int GetIntOrDefault(JsonElement element, string key, int defaultValue)
        {
            if (!element.TryGetProperty(key, out var prop))
            {
                return defaultValue;
            }

            if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var intValue))
            {
                return intValue;
            }

            if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out var parsedValue))
            {
                return parsedValue;
            }

            return defaultValue;
        }
    }
}
