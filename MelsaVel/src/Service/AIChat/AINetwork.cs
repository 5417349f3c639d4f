using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.Service.AIChat
{
    /// <summary>
    /// One event of a streamed reply: "data" with the JSON of a server-sent "data:" line, or "error"
    /// with the reason the request failed.
    /// </summary>
    public class StreamEvent
    {
        public string Type { get; set; } = "";
        public string? Data { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// The HTTP calls of the OpenAI-style vendors.
    /// </summary>
    public static class AINetwork
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Snake-case names ("owned_by") read into the model classes' properties.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// A reply that is not a success throws an exception whose inner exception carries the
        /// reply's body, which the callers read as the vendor's JSON error.
        /// </summary>
        public static async Task<T> GetAsync<T>(string url, Dictionary<string, string> headers)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            AddHeaders(request, headers);
            using var response = await Client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}", new Exception(body));
            }
            return JsonSerializer.Deserialize<T>(body, ReadOptions)!;
        }

        /// <summary>
        /// Posts the JSON payload and reads the server-sent events of the reply on a background
        /// task, calling onEvent for each "data:" line ("[DONE]" ends the stream). A failed
        /// request or a broken stream gives one "error" event. The end of the stream ([DONE] or
        /// the end of input) is handed on as a last chunk whose finish_reason is "stop", unless a
        /// chunk already ended the reply with "stop" or "tool_calls", so a reply cut by "length"
        /// or "content_filter", or closed without a finish, ends as a stopped one. Cancelling
        /// ends the request and reports nothing.
        /// </summary>
        public static Task StreamAsync(string url, string payload, Dictionary<string, string> headers, Action<StreamEvent> onEvent, CancellationToken cancel = default)
        {
            return Task.Run(async () =>
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(payload, Encoding.UTF8, "application/json"),
                    };
                    AddHeaders(request, headers);
                    request.Headers.Accept.ParseAdd("text/event-stream");
                    using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                    if (!response.IsSuccessStatusCode)
                    {
                        var body = await response.Content.ReadAsStringAsync();
                        onEvent(new StreamEvent { Type = "error", Error = ErrorMessage(body, response) });
                        return;
                    }
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    var ended = false;
                    string? line;
                    while ((line = await reader.ReadLineAsync(cancel)) != null)
                    {
                        if (!line.StartsWith("data:", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        var data = line.Substring(5).Trim();
                        if (data == "[DONE]")
                        {
                            break;
                        }
                        if (data.Length > 0)
                        {
                            ended |= EndsReply(data);
                            onEvent(new StreamEvent { Type = "data", Data = data });
                        }
                    }
                    if (!ended)
                    {
                        onEvent(new StreamEvent { Type = "data", Data = "{\"choices\":[{\"index\":0,\"delta\":{},\"finish_reason\":\"stop\"}]}" });
                    }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    // Stopped or finished: the service has told the chat already.
                }
                catch (Exception ex)
                {
                    onEvent(new StreamEvent { Type = "error", Error = ex.Message });
                }
            });
        }

        /// <summary>Whether the chunk's first choice finishes with "stop" or "tool_calls".</summary>
        private static bool EndsReply(string data)
        {
            try
            {
                using var doc = JsonDocument.Parse(data);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("choices", out var choices)
                    && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
                    && choices[0].ValueKind == JsonValueKind.Object
                    && choices[0].TryGetProperty("finish_reason", out var reason)
                    && reason.ValueKind == JsonValueKind.String
                    && reason.GetString() is "stop" or "tool_calls";
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static void AddHeaders(HttpRequestMessage request, Dictionary<string, string> headers)
        {
            if (headers == null) return;
            foreach (var pair in headers)
            {
                request.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// The vendor's "error.message" or "message" when the body is such JSON, else the body, else
        /// the status.
        /// </summary>
        private static string ErrorMessage(string body, HttpResponseMessage response)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("error", out var error))
                    {
                        if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var nested) && nested.ValueKind == JsonValueKind.String)
                            return nested.GetString()!;
                        if (error.ValueKind == JsonValueKind.String)
                            return error.GetString()!;
                    }
                    if (root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                        return message.GetString()!;
                }
            }
            catch (JsonException)
            {
            }
            return string.IsNullOrWhiteSpace(body) ? $"{(int)response.StatusCode} {response.ReasonPhrase}" : body;
        }
    }
}
