/*
 * Sends SQL to a D1 HTTP query endpoint as one JSON POST carrying a bearer token, and turns the
 * reply into one of three response structs: success with rows and columns, error with a message,
 * or empty. The async Query does the work, and the callback overload blocks on it and then hands
 * over the result. A 401 or 403 reply sets NeedRefreshToken, which callers can read to decide
 * whether to supply a new token. The endpoint URL and token are fixed at construction, and one
 * HttpClient is reused for every request from the same instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MelsaVel.Source.Drivers.CloudflareD1;

public class CloudflareD1Client {
    public delegate void QueryCallResponse(IQueryCallResponse response);

    private string QueryUrl { get; }
    private string Token { get; }
    /// <summary>
    /// Set to true by Query when the server answers 401 or 403. Nothing here sets it back to false.
    /// </summary>
    public bool NeedRefreshToken;

    public string GetToken() {
        return Token;
    }

    public CloudflareD1Client(string url, string token) {
        QueryUrl = url;
        Token = token;
    }

    private HttpClient Client = new HttpClient();

    public void Query(IEnumerable<string> queries, QueryCallResponse completion) {
        // Waits on the async Query through .Result, so the calling thread is blocked until the
        // HTTP round trip ends. The callback then runs on that same thread.
        var response = Query(queries).Result;
        completion(response);
    }

    public async Task<IQueryCallResponse> Query(IEnumerable<string> queries) {
        // The queries are concatenated with no separator, so each one must carry its own
        // terminator. For example, "SELECT 1;" and "SELECT 2;" become "SELECT 1;SELECT 2;".
        var content = new StringContent(
            JsonConvert.SerializeObject(new Dictionary<string, object> {
                { "sql", string.Join("", queries) }
            }),
            Encoding.UTF8,
            "application/json");
        var req = new HttpRequestMessage(HttpMethod.Post, QueryUrl);
        req.Headers.Add("Authorization", $"Bearer {GetToken()}");
        req.Content = content;
        HttpResponseMessage resp;
        try {
            resp = await Client.SendAsync(req);
        } catch (TaskCanceledException) {
            return new QueryCallResponseError("The request timed out.");
        }
        if (resp.IsSuccessStatusCode) {
            var jsonString = await resp.Content.ReadAsStringAsync();
            
            if (string.IsNullOrWhiteSpace(jsonString)) return new QueryCallResponseEmpty();

            var result = JsonConvert.DeserializeObject<QueryResponseResult>(jsonString);
            if (result.Success) {
                if (result.Result?.Count > 0) {
                    if (result.Result[0].Results.Count > 0) {
                        // Only the first statement's result set is used. Column names come from
                        // the first row's keys, and every row is turned into a list of its values.
                        var columns = result.Result[0].Results[0].Keys.ToList();
                        return new QueryCallResponseSuccess(result.Result[0].Results.Select(r=> r.Values.ToList()).ToList(),columns , null);
                    }
                    return new QueryCallResponseSuccess(new List<List<ICLValue>>(),new List<string>(),null);
                }

                return new QueryCallResponseSuccess(new List<List<ICLValue>>(), new List<string>(), null);
            }

            if (result.Errors.Count > 0) {
                return new QueryCallResponseError(string.Join("\n",result.Errors.Select(o => o.Message)));
            }
            return new QueryCallResponseEmpty();
        } else {
            // Any non-success status ends up as an error named after the status, such as
            // "Unauthorized" or "NotFound".
            switch (resp.StatusCode) {
                case System.Net.HttpStatusCode.Unauthorized:
                    NeedRefreshToken = true;
                    break;
                case System.Net.HttpStatusCode.Forbidden:
                    NeedRefreshToken = true;
                    break;
            }
            return new QueryCallResponseError(resp.StatusCode.ToString());
        }
    }
}
