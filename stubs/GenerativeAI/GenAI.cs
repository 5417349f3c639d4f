// Stands in for Google_GenerativeAI's client classes (GenAI, GoogleAi, GenerativeModel,
// ChatSession), which no registry here serves: the members GoogleAIService calls, over Gemini's HTTP
// JSON API (GET models, POST models/{model}:streamGenerateContent?alt=sse). The endpoint is read from
// the GENERATIVEAI_ENDPOINT environment variable, else Google's v1beta endpoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using GenerativeAI.Core;
using GenerativeAI.Exceptions;
using GenerativeAI.Models;
using GenerativeAI.Types;

namespace GenerativeAI
{
    public abstract class GenAI
    {
        private const string DefaultEndpoint = "https://generativelanguage.googleapis.com/v1beta";
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string apiKey;
        private readonly string endpoint;

        protected GenAI(string apiKey)
        {
            this.apiKey = apiKey;
            string configured = Environment.GetEnvironmentVariable("GENERATIVEAI_ENDPOINT");
            endpoint = (string.IsNullOrWhiteSpace(configured) ? DefaultEndpoint : configured).TrimEnd('/');
        }

        public GenerativeModel CreateGenerativeModel(string modelName)
        {
            return new GenerativeModel(this, modelName);
        }

        /// <summary>Lists every model the key can use, following the result pages.</summary>
        public async Task<ListModelResponse> ListModelsAsync()
        {
            var models = new List<Model>();
            string pageToken = null;
            do
            {
                string url = endpoint + "/models?pageSize=1000" + (pageToken == null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken));
                using (var request = NewRequest(HttpMethod.Get, url))
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    ThrowIfFailed(response, body);
                    var json = JsonNode.Parse(body);
                    if (json?["models"] is JsonArray list)
                    {
                        foreach (var model in list) models.Add(new Model { Name = model?["name"]?.GetValue<string>() });
                    }
                    pageToken = json?["nextPageToken"]?.GetValue<string>();
                }
            } while (!string.IsNullOrEmpty(pageToken));
            return new ListModelResponse { Models = models };
        }

        internal async IAsyncEnumerable<GenerateContentResponse> StreamAsync(string modelName, JsonObject body, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            string url = endpoint + "/" + modelName + ":streamGenerateContent?alt=sse";
            using (var request = NewRequest(HttpMethod.Post, url))
            {
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                using (var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        ThrowIfFailed(response, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                    }
                    using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        // Server-sent events: each "data:" line holds one JSON chunk.
                        string line;
                        while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
                        {
                            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                            string data = line.Substring(5).Trim();
                            if (data.Length == 0) continue;
                            var chunk = JsonNode.Parse(data);
                            if (chunk?["error"] != null)
                            {
                                throw new ApiException(chunk["error"]["code"]?.GetValue<int>() ?? 0, chunk["error"]["message"]?.GetValue<string>() ?? data);
                            }
                            yield return new GenerateContentResponse(chunk);
                        }
                    }
                }
            }
        }

        private HttpRequestMessage NewRequest(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Add("x-goog-api-key", apiKey);
            return request;
        }

        private static void ThrowIfFailed(HttpResponseMessage response, string body)
        {
            if (response.IsSuccessStatusCode) return;
            string message = body;
            try
            {
                message = JsonNode.Parse(body)?["error"]?["message"]?.GetValue<string>() ?? body;
            }
            catch (System.Text.Json.JsonException)
            {
                // The body is not JSON; it is shown as it came.
            }
            throw new ApiException((int)response.StatusCode, string.IsNullOrWhiteSpace(message) ? response.ReasonPhrase : message);
        }
    }

    /// <summary>The Gemini API client for an API key.</summary>
    public class GoogleAi : GenAI
    {
        public GoogleAi(string apiKey) : base(apiKey)
        {
        }
    }

    public class GenerativeModel
    {
        internal readonly GenAI Client;
        internal readonly string ModelName;
        internal IFunctionTool FunctionTool;
        internal ToolConfig ToolConfig;
        internal FunctionCallingBehaviour Behaviour = new FunctionCallingBehaviour();

        internal GenerativeModel(GenAI client, string modelName)
        {
            Client = client;
            ModelName = modelName;
        }

        public string SystemInstruction { get; set; }

        public void AddFunctionTool(IFunctionTool tool, ToolConfig toolConfig, FunctionCallingBehaviour behaviour)
        {
            // A second call replaces the tool in this stub. The library's GenerativeModel keeps a
            // list and sends every added tool.
            FunctionTool = tool;
            ToolConfig = toolConfig;
            // Since this stub's behaviour defaults are all false, a null behaviour turns function
            // calling off.
            Behaviour = behaviour ?? new FunctionCallingBehaviour();
        }

        public ChatSession StartChat()
        {
            return new ChatSession(this);
        }

        internal JsonObject RequestBody(IEnumerable<Content> contents)
        {
            var list = new JsonArray();
            foreach (var content in contents) list.Add(content.ToJson());
            var body = new JsonObject { ["contents"] = list };
            if (!string.IsNullOrEmpty(SystemInstruction))
            {
                body["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = SystemInstruction }) };
            }
            if (FunctionTool != null && Behaviour.FunctionEnabled)
            {
                body["tools"] = new JsonArray(FunctionTool.AsTool().ToJson());
                if (ToolConfig != null) body["toolConfig"] = ToolConfig.ToJson();
            }
            return body;
        }
    }

    /// <summary>A conversation: History holds the turns so far, and each message adds its turns to it.</summary>
    public class ChatSession
    {
        private readonly GenerativeModel model;

        internal ChatSession(GenerativeModel model)
        {
            this.model = model;
        }

        public List<Content> History { get; } = new List<Content>();

        /// <summary>
        /// Sends the message and streams the answer's chunks. Function calls the model makes are run
        /// through the model's tool and answered, and the model's next answer is streamed on, as its
        /// FunctionCallingBehaviour says.
        /// </summary>
        public async IAsyncEnumerable<GenerateContentResponse> StreamContentAsync(string message, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var turns = new List<Content> { new Content(message, "user") };
            while (true)
            {
                var modelParts = new List<JsonNode>();
                var calls = new List<FunctionCall>();
                var contents = new List<Content>(History);
                contents.AddRange(turns);
                await foreach (var chunk in model.Client.StreamAsync(model.ModelName, model.RequestBody(contents), cancellationToken).ConfigureAwait(false))
                {
                    modelParts.AddRange(chunk.Parts);
                    calls.AddRange(chunk.FunctionCalls);
                    yield return chunk;
                }
                turns.Add(new Content("model", modelParts));

                var behaviour = model.Behaviour;
                if (calls.Count == 0 || model.FunctionTool == null || !behaviour.AutoCallFunction) break;

                var replies = new List<JsonNode>();
                foreach (var call in calls)
                {
                    FunctionResponse reply;
                    if (model.FunctionTool.IsContainFunction(call.Name))
                    {
                        reply = await model.FunctionTool.CallAsync(call, cancellationToken).ConfigureAwait(false);
                    }
                    else if (behaviour.AutoHandleBadFunctionCalls)
                    {
                        reply = new FunctionResponse(call.Name)
                        {
                            Id = call.Id,
                            Response = new JsonObject { ["error"] = "Function " + call.Name + " does not exist" }
                        };
                    }
                    else
                    {
                        throw new InvalidOperationException("The model called an unknown function " + call.Name);
                    }
                    replies.Add(reply.ToPart());
                }
                if (!behaviour.AutoReplyFunction) break;
                turns.Add(new Content("user", replies));
            }
            History.AddRange(turns);
        }
    }
}
