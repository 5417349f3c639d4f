/*
 * Maps a libSQL HTTP pipeline to the app's connection interface. LibSQLClient turns SQL strings
 * into one JSON request of "execute" steps followed by a "close" step. It posts the request with a
 * bearer token and folds the reply into one of three outcomes: success, empty or error.
 * LSConnection sends one query at a time through that client, blocking until the reply arrives,
 * and copies the first step's outcome into an LSQueryResult. Network failures and 401/403 replies
 * set the client's NeedRefreshToken flag, which then makes the connection's Status report false.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.LibSQL
{
    /// <summary>
    /// Returned when the server answers with a success code but the body is blank or deserializes
    /// to null.
    /// </summary>
    public struct QueryCallResponseEmpty : IQueryCallResponse
    {
    }

    /// <summary>
    /// Carries either a transport or parse failure message, or the trimmed body of a non-success
    /// HTTP reply.
    /// </summary>
    public struct QueryCallResponseError : IQueryCallResponse
    {
        public QueryCallResponseError(string error)
        {
            Error = error;
        }

        public string Error { get; set; }
    }

    public struct QueryCallResponseSuccess : IQueryCallResponse
    {
        public QueryCallResponseSuccess(QueryResponseResult response)
        {
            Response = response;
        }

        public QueryResponseResult Response { get; set; }
    }

    public struct QueryStatement
    {
        /// <summary>
        /// Named arguments are always sent as an empty list by LibSQLClient.Query, so statements
        /// run with no bound parameters.
        /// </summary>
        public QueryStatement(string sql, List<string> nameArgs)
        {
            Sql = sql;
            NameArgs = nameArgs;
        }

        [JsonPropertyName("sql")]
        public string Sql { get; set; }

        [JsonPropertyName("named_args")]
        public List<string> NameArgs { get; set; }
    }

    public struct QueryPayload
    {
        /// <summary>
        /// Stmt is null for the trailing "close" step, and it is then serialized as a null "stmt"
        /// member.
        /// </summary>
        public QueryPayload(string type, QueryStatement? stmt)
        {
            Type = type;
            Stmt = stmt;
        }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("stmt")]
        public QueryStatement? Stmt { get; set; }
    }

    public class QueryReuest
    {
        public QueryReuest(List<QueryPayload> requests)
        {
            Requests = requests;
        }

        [JsonPropertyName("requests")]
        public List<QueryPayload> Requests { get; set; }

    }

    public class QueryResponseResult
    {
        public QueryResponseResult(List<QueryResponse> results)
        {
            Results = results;
        }

        [JsonPropertyName("results")]
        public List<QueryResponse> Results { get; set; }
    }

    public class QueryResponse
    {
        /// <summary>
        /// Type is compared against "ok" by LSConnection.Execute; any other value is treated as a
        /// failed step, with Error expected to hold the reason.
        /// </summary>
        public QueryResponse(string type, Response? response, ResponseError error)
        {
            Type = type;
            Response = response;
            Error = error;
        }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("response")]
        public Response? Response { get; set; }

        [JsonPropertyName("error")]
        public ResponseError Error { get; set; }
    }

    public class ResponseError
    {
        public ResponseError(string message)
        {
            Message = message;
        }

        [JsonPropertyName("message")]
        public string Message { get; set; }
    }

    public class Response
    {
        public Response(string type, Result result)
        {
            Type = type;
            Result = result;
        }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("result")]
        public Result Result { get; set; }
    }

    public class Result
    {
        public Result(List<Col> cols, List<List<Raw>> rows)
        {
            Cols = cols;
            Rows = rows;
        }

        [JsonPropertyName("cols")]
        public List<Col> Cols { get; set; }

        [JsonPropertyName("rows")]
        public List<List<Raw>> Rows { get; set; }
    }

    public class Col
    {
        public Col(string name, string decltype)
        {
            Name = name;
            Decltype = decltype;
        }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("decltype")]
        public string Decltype { get; set; }

    }

    internal sealed class LibSqlCellValueJsonConverter : JsonConverter<string?>
    {
        /// <summary>
        /// Reads every scalar JSON cell as text, so callers see one string type whatever the server
        /// sent. Objects and arrays throw a JsonException, which LibSQLClient.Query turns into an
        /// error response.
        /// </summary>
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number => FormatNumber(ref reader),
                JsonTokenType.True => "true",
                JsonTokenType.False => "false",
                JsonTokenType.Null => null,
                _ => throw new JsonException("Unsupported JSON token for LibSQL cell value: " + reader.TokenType)
            };
        }

        private static string FormatNumber(ref Utf8JsonReader reader)
        {
            // Integers are tried first so whole numbers keep their exact form: 42 gives "42". 3.5
            // fails the Int64 read and gives "3.5" through the round-trip double format.
            if (reader.TryGetInt64(out var intValue))
            {
                return intValue.ToString(CultureInfo.InvariantCulture);
            }

            if (reader.TryGetDouble(out var doubleValue))
            {
                return doubleValue.ToString("R", CultureInfo.InvariantCulture);
            }

            // Reached only when the number fits neither long nor double.
            if (reader.TryGetDecimal(out var decimalValue))
            {
                return decimalValue.ToString(CultureInfo.InvariantCulture);
            }

            throw new JsonException("Unsupported numeric LibSQL cell value.");
        }

        /// <summary>
        /// Writes cells back as JSON strings or null, so numbers read by Read come back out quoted.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStringValue(value);
        }
    }

    public class Raw
    {
        /// <summary>
        /// Base64 is a separate member beside Value, so a reader has to check both when a cell's
        /// payload is not in Value.
        /// </summary>
        public Raw(string type, string value, string base64)
        {
            Type = type;
            Value = value;
            Base64 = base64;
        }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("value")]
        [JsonConverter(typeof(LibSqlCellValueJsonConverter))]
        public string? Value { get; set; }

        [JsonPropertyName("base64")]
        public string? Base64 { get; set; }
    }


    public class LibSQLClient
    {
        /// <summary>
        /// Always ends in "/v2/pipeline", as set by the constructor.
        /// </summary>
        private string QueryUrl { get; }
        private string Token { get; }
        private HttpClient Client = new HttpClient();
        private readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        /// <summary>
        /// Set on connection failure, 401 or 403; LSConnection.Status reads it and reports the
        /// connection as down.
        /// </summary>
        public bool NeedRefreshToken = false;

        public delegate void QueryCallResponse(IQueryCallResponse response);

        public LibSQLClient(string url, string token)
        {
            // Token is sent as "Bearer <token>" on every request.
            Token = token;
            // To raw endpoint
            if (url.EndsWith("/v2/pipeline"))
            {
                // Prevents appending the suffix twice when the full endpoint is passed in.
                QueryUrl = url;
            }
            else
            {
                QueryUrl = url + "/v2/pipeline";
            }
        }

        public string GetToken()
        {
            return Token;
        }
        public void Query(IEnumerable<string> queries, QueryCallResponse completion)
        {
            // Blocks the calling thread on the async overload, then runs completion on that same
            // thread.
            var response = Query(queries).Result;
            completion(response);
        }

        public async Task<IQueryCallResponse> Query(IEnumerable<string> queries)
        {
            var requests = new List<QueryPayload>();
            foreach (var query in queries)
            {
                // Each query becomes its own "execute" step, so the reply holds one result per
                // query, followed by one for the close step.
                var stmt = new QueryStatement(query, new List<string>());
                var payload = new QueryPayload("execute", stmt);
                requests.Add(payload);
            }
            // The close step ends the pipeline's stream on the server after the statements run.
            requests.Add(new QueryPayload("close", null));

            var requestData = new QueryReuest(requests);


            var jsonContent = new StringContent(JsonSerializer.Serialize(requestData, JsonOptions), System.Text.Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, QueryUrl);
            request.Headers.Add("Authorization", "Bearer " + GetToken());
            request.Content = jsonContent;
            HttpResponseMessage response;
            try
            {
                response = await Client.SendAsync(request);
            }
            catch (Exception)
            {
                NeedRefreshToken = true;
                return new QueryCallResponseError("Could not connect to the server.");
            }

            IQueryCallResponse result;
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(responseString))
                {
                    return new QueryCallResponseEmpty();
                }

                // A body that is not valid pipeline JSON, or a cell that
                // LibSqlCellValueJsonConverter rejects, lands in the catch and becomes an error
                // carrying the exception's message.
                try
                {
                    var pipelineResponse = JsonSerializer.Deserialize<QueryResponseResult>(responseString, JsonOptions);
                    if (pipelineResponse != null)
                    {
                        result = new QueryCallResponseSuccess(pipelineResponse);
                    }
                    else
                    {
                        result = new QueryCallResponseEmpty();
                    }
                }
                catch (Exception e)
                {
                    result = new QueryCallResponseError(e.Message);
                }

            }
            else
            {

                // Both 401 and 403 flag the token for refresh; other failure codes only produce an
                // error.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    NeedRefreshToken = true;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    NeedRefreshToken = true;
                }

                var errorString = await response.Content.ReadAsStringAsync();
                // Falls back to the status code name, such as "InternalServerError", when the
                // error body is blank.
                result = new QueryCallResponseError(!string.IsNullOrWhiteSpace(errorString) ? errorString.Trim() : response.StatusCode.ToString());
            }

            return result;
        }
    }


    internal class LSConnection : ConnectionInterface
    {
        public IntPtr Pt { get; set; }

        public bool IsBusy { get; set; }

        private LibSQLClient? Client { get; }

        public string Message = "";
        

        public LSConnection(LibSQLClient client)
        {
            this.Client = client;
        }

        /// <summary>
        /// True only while a client exists and no call has flagged the token for refresh.
        /// </summary>
        public bool Status()
        {
            if (this.Client == null)
            {
                return false;
            }

            if (Client.NeedRefreshToken == true)
            {
                return false;
            }

            return true;
        }

        public String ErrorString()
        {
            return "";
        }

        public String SSLCipher()
        {
            return null;
        }

        public String TLSVersion()
        {
            return "TLS";
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal: O'Brien becomes O''Brien.
        /// </summary>
        public String Escape(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Sends q.Raw as a single-statement pipeline and reads only the first result. Status is 0
        /// for success and 1 for failure. Start and end times are Unix milliseconds taken around
        /// the whole round trip.
        /// </summary>
        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            LSQueryResult result = new LSQueryResult();
            try
            {
                if (Client is {} client)
                {
                    var requests = new List<string> { q.Raw };
                    // Blocks until the HTTP call finishes; an exception thrown here is caught
                    // below and turned into a failed result.
                    var response = client.Query(requests).Result;
                    if (response is QueryCallResponseSuccess success)
                    {
                        var firstResult = success.Response.Results.FirstOrDefault();
                        if (firstResult != null)
                        {
                            result.Status = 0;
                            // Parse runs before the type check, so a failed step still passes
                            // through Parse before its message and status are overwritten.
                            result.Parse(firstResult, q);
                            result.Message = "";
                            if (firstResult.Type != "ok")
                            {
                                // Prefers the server's error message; if it is missing, the step
                                // type itself becomes the message.
                                result.Message = firstResult.Error?.Message ?? firstResult.Type;
                                result.Status = 1;
                            }
                        }
                        else
                        {
                            result.Status = 0;
                            result.Message = "Ok";
                        }
                    }
                    else if (response is QueryCallResponseEmpty empty)
                    {
                        result.Status = 1;
                        result.Message = "Empty";
                    }
                    else if (response is QueryCallResponseError error)
                    {
                        result.Status = 1;
                        result.Message = error.Error;
                    }
                }
                // Reached also when Client is null; the result then carries only the timestamps
                // and its initial values.
                result.StartTime = ts;
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                return result;
            }
            catch (Exception e)
            {
                result.Status = 1;
                result.Message = e.Message;
                result.StartTime = ts;
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                return result;
            }
        }

        /// <summary>
        /// Runs synchronously and reports the whole result in one callback marked true, with no
        /// intermediate batches.
        /// </summary>
        public void Execute(QueryParams q, ResultDelegate cb)
        {
            cb(true, this.Execute(q));
        }

        public bool ChangeEncoding(String encoding)
        {
            return false;
        }

    }
}
