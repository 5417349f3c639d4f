/*
 * Runs SQL text against a ClickHouse HTTP endpoint and turns each reply into the app's
 * query-result shape. HTTPClickHouseClient posts the query with format, user, key and database
 * headers. It then classifies the reply as an error, a non-query success or a parsed JSONCompact
 * QueryResponse. HTTPCHConnection wraps one client as a ConnectionInterface: Execute logs the
 * query, waits synchronously on the client, and maps each reply kind to a status and message on an
 * HTTPCHQueryResult stamped with start and end times. A 401 or 403 reply sets a flag on the
 * client, which makes the connection's Status report false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;
using System.Net;
using System.Text.Json.Nodes;
using System.Linq;

namespace MelsaVel.Source.Drivers.HTTPClickHouse;

/// <summary>
/// Carries either the body text of a non-2xx reply or the message of a deserialization exception.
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
    public QueryCallResponseSuccess(QueryResponse response)
    {
        Response = response;
    }

    public QueryResponse Response { get; set; }
}

/// <summary>
/// Signals a 2xx reply whose body is blank or deserializes to null, as for statements that return
/// no rows.
/// </summary>
public struct NonQueryCallResponseSuccess : IQueryCallResponse
{
}

/// <summary>
/// Mirrors the JSONCompact reply. Meta lists column names and types in order, and each inner list
/// of data holds one row's values in that same column order, so data[0][1] belongs to the column in
/// meta[1].
/// </summary>
public class QueryResponse(
    List<QueryResponseMeta> meta,
    List<List<Object>> data,
    int rows,
    QueryResponseStats statistics
    )
{
    [JsonPropertyName("meta")]
    public List<QueryResponseMeta> Meta { get; set; } = meta;

    [JsonPropertyName("data")]
    public List<List<Object>> Data { get; set; } = data;

    [JsonPropertyName("rows")]
    public int Rows { get; set; } = rows;

    [JsonPropertyName("statistics")]
    public QueryResponseStats Statistics { get; set; } = statistics;
}


public struct QueryResponseMeta(string type, string name)
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = type;

    [JsonPropertyName("name")]
    public string Name { get; set; } = name;
}

public struct QueryResponseStats(double elapsed, int rowRead, long bytesRead)
{
    [JsonPropertyName("elapsed")]
    public double Elapsed { get; set; } = elapsed;

    [JsonPropertyName("row_read")]
    public int RowRead { get; set; } = rowRead;

    [JsonPropertyName("bytes_read")]
    public long BytesRead { get; set; } = bytesRead;
}

public class HTTPClickHouseClient
{
    private readonly string QueryUrl;
    private readonly string User;
    private readonly string Password;
    private readonly string Database;

    public HTTPClickHouseClient(string url, string user, string password, string database)
    {
        QueryUrl = url;
        User = user;
        Password = password;
        Database = database;
    }

    /// <summary>
    /// Set when the server answers 401 or 403; HTTPCHConnection.Status then reports the connection
    /// as down.
    /// </summary>
    public bool NeedRefreshToken = false;

    /// <summary>
    /// Returns the configured user name as the token.
    /// </summary>
    public string GetToken()
    {
        return User;
    }

    /// <summary>
    /// Case-insensitive matching lets the lower-case JSON keys bind. Named float literals let
    /// values such as NaN or Infinity parse into double fields like Elapsed.
    /// </summary>
    private readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public async Task<IQueryCallResponse> Query(string query)
    {
        // The SQL text itself is the POST body, encoded as UTF-8.
        var body = new StringContent(query, Encoding.UTF8, "application/json");
        using var message = new HttpRequestMessage(HttpMethod.Post, QueryUrl);

        // Asks the server to answer in JSONCompact so that the body matches QueryResponse.
        message.Headers.Add("X-ClickHouse-Format", "JSONCompact");

        // Each optional header is added only when its value has non-whitespace text; otherwise it
        // is left off the request.
        if (!String.IsNullOrWhiteSpace(User))
            message.Headers.Add("X-ClickHouse-User", User);

        if (!String.IsNullOrWhiteSpace(Password))
            message.Headers.Add("X-ClickHouse-Key", Password);

        if (!String.IsNullOrWhiteSpace(Database))
            message.Headers.Add("X-ClickHouse-Database", Database);

        message.Content = body;

        // A new HttpClient is created per call and disposed when the method returns.
        using var client = new HttpClient();
        // ConfigureAwait(false) keeps continuations off the caller's synchronization context,
        // which matters because Execute blocks on this task.
        using var response = await client.SendAsync(message).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // 403 and 401 possibly means, we need to deal with refresh token
            var statusCode = response.StatusCode;

            if (statusCode == HttpStatusCode.Unauthorized
                || statusCode == HttpStatusCode.Forbidden
                )
            {
                NeedRefreshToken = true;
            }

            // The error body is returned unchanged as the message.
            return new QueryCallResponseError(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        var resultString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A successful reply with no body is treated as a statement that returned nothing.
        if (string.IsNullOrWhiteSpace(resultString))
        {
            return new NonQueryCallResponseSuccess();
        }

        // A body that does not deserialize as QueryResponse becomes an error result carrying the
        // exception message instead of throwing.
        try
        {
            var queryResponse = JsonSerializer.Deserialize<QueryResponse>(resultString, JsonOptions);
            if (queryResponse != null)
            {
                return new QueryCallResponseSuccess(queryResponse);
            }
            else
            {
                return new NonQueryCallResponseSuccess();
            }
        }
        catch (Exception e)
        {
            return new QueryCallResponseError(e.Message);
        }
    }

    public delegate void QueryCallResponse(IQueryCallResponse response);
}

/// <summary>
/// Adapts HTTPClickHouseClient to ConnectionInterface; each Execute is one blocking HTTP round
/// trip.
/// </summary>
internal class HTTPCHConnection : ConnectionInterface
{
    public IntPtr Pt { get; set; }
    public bool IsBusy { get; set; }
    public bool IsError = false;

    private HTTPClickHouseClient Client { get; }

    public string Message = "";

    public HTTPCHConnection(HTTPClickHouseClient Client)
    {
        this.Client = Client;
    }

    /**
     * Check connection status
     */
    public bool Status()
    {
        // Healthy only when a client exists, no 401 or 403 has flagged it, and IsError is not set.
        if (this.Client == null)
        {
            return false;
        }

        if (this.Client.NeedRefreshToken)
        {
            return false;
        }

        if (this.IsError)
        {
            return false;
        }

        return true;
    }

    public string ErrorString()
    {
        return "";
    }

    public string SSLCipher()
    {
        return null;
    }

    public string TLSVersion()
    {
        return "TLS";
    }

    /**
     *  Escape string
     *  @return value Any string that need to be escaped
     */
    public string Escape(string value)
    {
        // Doubles backslashes and single quotes for use inside a quoted SQL literal, so a'b\c
        // becomes a''b\\c.
        return value.Replace("\\", "\\\\").Replace("'", "''");
    }

    /**
     * Execute from query params
     */
    public QueryResultInterface Execute(QueryParams q)
    {
        AppDelegate.Logger(q.Raw);
        // Unix milliseconds; the elapsed time is EndTime minus StartTime, so 1000 and 1250 give
        // 250 ms, covering transport and parsing.
        var start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        var r = new HTTPCHQueryResult();

        try
        {
            var client = Client;
            if (client != null)
            {
                // Blocks the calling thread until the HTTP request and parsing finish.
                var result = client.Query(q.Raw).GetAwaiter().GetResult();
                if (result is QueryCallResponseSuccess success)
                {
                    // Rows are converted using the table name guessed from the query and the
                    // compact-rows option.
                    r.Parse(success.Response, q.GuessTableName(), q.UseCompactRows);
                    // Status 0 marks success and 1 marks failure throughout this method.
                    r.Status = 0;
                    r.Message = "";
                }
                else if (result is QueryCallResponseEmpty)
                {
                    r.Status = 1;
                    r.Message = "Empty";
                }
                else if (result is QueryCallResponseError error)
                {
                    r.Status = 1;
                    r.Message = error.Error;
                }
                else if (result is NonQueryCallResponseSuccess)
                {
                    r.Status = 0;
                    r.Message = "Ok";
                }
            }

            r.StartTime = start;
            r.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            return r;
        }
        catch (Exception ex)
        {
            // Exceptions thrown during the send land here, and the timing is still recorded.
            r.Status = 1;
            // Surface friendlier messages for the common transport failures before
            // falling back to the raw exception text.
            r.Message = TransportError(ex) ?? ex.Message;
            r.StartTime = start;
            r.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            return r;
        }
    }

    /**
     * Map a transport exception to a friendlier message, or null to use the raw text.
     */
    private static string TransportError(Exception ex)
    {
        // Matches only an HttpRequestException whose inner WebException has ConnectFailure status;
        // anything else returns null, so the caller uses ex.Message.
        if (ex is HttpRequestException { InnerException: WebException web }
            && web.Status == WebExceptionStatus.ConnectFailure)
        {
            return "Could not connect to the server.";
        }
        return null;
    }

    /**
     * Execute from delegated query params
     */
    public void Execute(QueryParams q, ResultDelegate cb)
    {
        // No progress update sender
        cb(true, Execute(q));
    }


    /**
     * Change encoding, optional: only for certain drivers that implemented
     */
    public bool ChangeEncoding(string encoding)
    {
        // Always reports that the encoding was not changed.
        return false;
    }
}
