// Stands in for Google.Cloud.BigQuery.V2's BigQueryClient and BigQueryClientBuilder, which no
// registry here serves: the members the BigQuery driver calls, over BigQuery's REST API v2
// (datasets.list, datasets.get, jobs.query and jobs.getQueryResults). The base address is read
// from the BIGQUERY_ENDPOINT environment variable, else Google's. Requests carry the credential's
// access token; an error answer throws GoogleApiException with the API's error body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2.Data;
using Google.Apis.Requests;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.BigQuery.V2
{
    public sealed class BigQueryClientBuilder
    {
        public string ProjectId { get; set; }
        public GoogleCredential Credential { get; set; }

        public BigQueryClient Build()
        {
            return new BigQueryClient(ProjectId, Credential);
        }
    }

    public class BigQueryClient
    {
        private const string DefaultEndpoint = "https://bigquery.googleapis.com/bigquery/v2/";
        private static readonly HttpClient Http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        private readonly GoogleCredential credential;
        private readonly string endpoint;

        internal BigQueryClient(string projectId, GoogleCredential credential)
        {
            ProjectId = projectId;
            this.credential = credential;
            string configured = Environment.GetEnvironmentVariable("BIGQUERY_ENDPOINT");
            endpoint = (string.IsNullOrWhiteSpace(configured) ? DefaultEndpoint : configured).TrimEnd('/') + "/";
        }

        public string ProjectId { get; }

        /// <summary>The project's datasets, all pages.</summary>
        public IEnumerable<BigQueryDataset> ListDatasets()
        {
            // Every page is fetched before the list is returned in this stub, unlike
            // Google.Cloud.BigQuery.V2, whose ListDatasets gives a lazily paged sequence that asks
            // for each page only as enumeration reaches it.
            var datasets = new List<BigQueryDataset>();
            string pageToken = null;
            do
            {
                var page = Send(HttpMethod.Get, Project() + "/datasets" + (pageToken == null ? "" : "?pageToken=" + Uri.EscapeDataString(pageToken)), null);
                foreach (var dataset in page["datasets"] as JArray ?? new JArray())
                {
                    datasets.Add(new BigQueryDataset(Reference(dataset["datasetReference"])));
                }
                pageToken = (string)page["nextPageToken"];
            } while (!string.IsNullOrEmpty(pageToken));
            return datasets;
        }

        public BigQueryDataset GetDataset(string datasetId)
        {
            var dataset = Send(HttpMethod.Get, Project() + "/datasets/" + Uri.EscapeDataString(datasetId), null);
            return new BigQueryDataset(Reference(dataset["datasetReference"]));
        }

        /// <summary>
        /// Runs a standard-SQL query, waits for it to finish and reads every page of its rows.
        /// The driver passes no parameters.
        /// </summary>
        public BigQueryResults ExecuteQuery(string sql, IEnumerable<BigQueryParameter> parameters)
        {
            // Any parameter throws NotSupportedException in this stub, unlike
            // Google.Cloud.BigQuery.V2, which sends the parameters with the query.
            if (parameters != null && parameters.Any()) throw new NotSupportedException("Query parameters are not supported");
            var request = new JObject
            {
                ["query"] = sql,
                ["useLegacySql"] = false,
                ["timeoutMs"] = 10000,
                ["formatOptions"] = new JObject { ["useInt64Timestamp"] = true },
            };
            var response = Send(HttpMethod.Post, Project() + "/queries", request);
            string jobId = (string)response["jobReference"]?["jobId"];
            string location = (string)response["jobReference"]?["location"];
            while (response["jobComplete"]?.Value<bool>() == false)
            {
                response = Send(HttpMethod.Get, ResultsPath(jobId, location, null), null);
            }

            var schema = ReadSchema(response["schema"]);
            // All result pages are read here before ExecuteQuery returns, unlike
            // Google.Cloud.BigQuery.V2, whose BigQueryResults fetches further pages only while its
            // rows are enumerated.
            var rows = new List<TableRow>();
            AddRows(rows, response);
            string pageToken = (string)response["pageToken"];
            while (!string.IsNullOrEmpty(pageToken))
            {
                var page = Send(HttpMethod.Get, ResultsPath(jobId, location, pageToken), null);
                AddRows(rows, page);
                pageToken = (string)page["pageToken"];
            }

            // Without a schema the statement returned no result set (DDL, DML).
            ulong? totalRows = schema != null && response["totalRows"] != null ? ulong.Parse((string)response["totalRows"]) : (ulong?)null;
            long? affected = response["numDmlAffectedRows"] != null ? long.Parse((string)response["numDmlAffectedRows"]) : (long?)null;
            return new BigQueryResults(schema, rows, totalRows, affected);
        }

        private string Project() => "projects/" + Uri.EscapeDataString(ProjectId);

        private string ResultsPath(string jobId, string location, string pageToken)
        {
            var path = new StringBuilder(Project() + "/queries/" + Uri.EscapeDataString(jobId) + "?timeoutMs=10000&formatOptions.useInt64Timestamp=true");
            if (!string.IsNullOrEmpty(location)) path.Append("&location=").Append(Uri.EscapeDataString(location));
            if (!string.IsNullOrEmpty(pageToken)) path.Append("&pageToken=").Append(Uri.EscapeDataString(pageToken));
            return path.ToString();
        }

        private static void AddRows(List<TableRow> rows, JToken response)
        {
            foreach (var row in response["rows"] as JArray ?? new JArray())
            {
                var cells = (row["f"] as JArray ?? new JArray()).Select(cell => new TableCell { V = cell["v"] }).ToList();
                rows.Add(new TableRow { F = cells });
            }
        }

        private static TableSchema ReadSchema(JToken schema)
        {
            if (schema == null) return null;
            return new TableSchema { Fields = ReadFields(schema["fields"]) };
        }

        private static IList<TableFieldSchema> ReadFields(JToken fields)
        {
            if (!(fields is JArray list)) return null;
            return list.Select(field => new TableFieldSchema
            {
                Name = (string)field["name"],
                Type = (string)field["type"],
                Mode = (string)field["mode"],
                Fields = ReadFields(field["fields"]),
            }).ToList();
        }

        private static DatasetReference Reference(JToken reference)
        {
            return new DatasetReference { ProjectId = (string)reference?["projectId"], DatasetId = (string)reference?["datasetId"] };
        }

        private JObject Send(HttpMethod method, string path, JObject body)
        {
            using (var request = new HttpRequestMessage(method, endpoint + path))
            {
                if (credential != null)
                {
                    string token = ((ITokenAccess)credential).GetAccessTokenForRequestAsync(endpoint).GetAwaiter().GetResult();
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                if (body != null) request.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                using (var response = Http.SendAsync(request).GetAwaiter().GetResult())
                {
                    string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode) throw Error(response, text);
                    // Date parsing off: DATETIME cells and date-like strings stay the text BigQuery sent.
                    using (var reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(text)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
                        return JObject.Load(reader);
                }
            }
        }

        private static GoogleApiException Error(HttpResponseMessage response, string text)
        {
            RequestError error = null;
            try
            {
                var json = JObject.Parse(text)["error"];
                if (json != null)
                {
                    error = new RequestError
                    {
                        Code = (int?)json["code"] ?? (int)response.StatusCode,
                        Message = (string)json["message"],
                        Errors = (json["errors"] as JArray ?? new JArray()).Select(item => new SingleError
                        {
                            Message = (string)item["message"],
                            Reason = (string)item["reason"],
                            Domain = (string)item["domain"],
                            Location = (string)item["location"],
                        }).ToList(),
                        ErrorResponseContent = text,
                    };
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // The body is not JSON; the exception carries it as its message.
            }
            return new GoogleApiException("bigquery", error?.Message ?? (string.IsNullOrWhiteSpace(text) ? response.ReasonPhrase : text))
            {
                Error = error,
                HttpStatusCode = response.StatusCode,
            };
        }
    }
}
