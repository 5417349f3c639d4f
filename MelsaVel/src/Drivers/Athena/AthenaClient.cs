/*
 * Talks to the Athena JSON API over signed HTTP POSTs and turns its replies into small typed
 * objects. Every operation goes through Call, which builds, signs and sends one request and
 * retries throttled ones. A query runs in order: LoadWorkGroup, which decides whether StartQuery
 * sends its own output location, then StartQuery, then WaitForQuery polling until a final state,
 * then Results read page by page with each NextToken. Catalog listings page the same way, and
 * AthenaTable turns table metadata JSON into names, columns and string parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Drivers.Athena {
    internal sealed class AthenaSettings(string region,
                                         string workgroup,
                                         string outputLocation,
                                         string catalog,
                                         string database) {
        public string Region => region;
        public string Workgroup => workgroup;
        public string OutputLocation => outputLocation;
        public string Catalog => catalog;
        /// <summary>
        /// Only Database is settable, so the target database can change while region, workgroup,
        /// output location and catalog stay fixed.
        /// </summary>
        public string Database { get; set; } = database;
    }

    internal sealed class AthenaExecution(
        string id, string statementType, long scannedBytes) {
        public string Id => id;
        public string StatementType => statementType;
        public long ScannedBytes => scannedBytes;
    }

    /// <summary>
    /// One GetQueryResults page. NextToken is null on the last page, and UpdateCount is null when
    /// the reply carries no numeric count.
    /// </summary>
    internal sealed class AthenaPage(
        List<(string Name, string Type)> columns,
        List<List<string>> rows,
        string? nextToken,
        long? updateCount) {
        public List<(string Name, string Type)> Columns => columns;
        public List<List<string>> Rows => rows;
        public string? NextToken => nextToken;
        public long? UpdateCount => updateCount;
    }
    internal sealed class AthenaColumn(
        string name, string type, string comment, bool isPartitionKey) {
        public string Name => name;
        public string Type => type;
        public string Comment => comment;
        public bool IsPartitionKey => isPartitionKey;
    }

    internal sealed class AthenaTable {
        /// <summary>
        /// Accepts null or partial JSON, and missing names become empty strings. Data columns come
        /// first, and partition keys are appended after them with IsPartitionKey set. Parameters
        /// keeps only string-valued entries.
        /// </summary>
        public AthenaTable(JObject? json) {
            this.Name = Text(json?["Name"]) ?? "";
            this.TableType = Text(json?["TableType"]) ?? "";
            this.Columns = [
                .. ColumnsIn(json?["Columns"], false),
                .. ColumnsIn(json?["PartitionKeys"], true),
            ];
            if (json?["Parameters"] is not JObject parameters) {
                parameters = [];
            }
            this.Parameters = parameters.Properties()
                .Where(property => property.Value.Type == JTokenType.String)
                .ToDictionary(property => property.Name, property => (string)property.Value);
        }
        public string Name {
            get;
        }
        public string TableType {
            get;
        }
        public List<AthenaColumn> Columns {
            get;
        }
        public Dictionary<string, string> Parameters {
            get;
        }
        public bool IsView => this.TableType.ToUpperInvariant() == "VIRTUAL_VIEW";

        /// <summary>
        /// Yields nothing when the token is not an array, and skips entries that are not objects or
        /// have no string Name.
        /// </summary>
        private static IEnumerable<AthenaColumn> ColumnsIn(
            JToken? token, bool isPartitionKey) {
            if (token is not JArray array) {
                yield break;
            }
            foreach (JObject ej in array.OfType<JObject>()) {
                string? name = Text(ej["Name"]);
                if (name == null) {
                    continue;
                }
                yield return new AthenaColumn(
                    name,
                    Text(ej["Type"]) ?? "",
                    Text(ej["Comment"]) ?? "",
                    isPartitionKey);
            }
        }
        /// <summary>
        /// Returns null for anything but a JSON string, so a number or boolean counts as absent and
        /// is not converted.
        /// </summary>
        internal static string? Text(JToken? token) {
            if (token?.Type != JTokenType.String) {
                return null;
            }
            return (string)token;
        }
    }

    internal sealed class AthenaClient(
        AthenaSettings settings,
        AwsCredentialProvider credentials,
        HttpClient client) {
        private readonly AwsCredentialProvider credentials = credentials;
        private readonly HttpClient client = client;
        private readonly Uri endpoint =
            Uri.TryCreate("https://athena." + settings.Region + ".amazonaws.com/",
                          UriKind.Absolute, out Uri? endpoint)
                ? endpoint
                : throw new AwsException(AwsErrorKind.Credentials,
                                   $"The AWS region {settings.Region} isn't valid.", "");
        public AthenaSettings Settings => settings;
        /// <summary>
        /// Set by LoadWorkGroup. While it is false, StartQuery adds the configured output location
        /// to each query.
        /// </summary>
        public bool UsesWorkGroupResults {
            get; private set;
        }
        /// <summary>
        /// An empty workgroup falls back to "primary".
        /// </summary>
        public string Workgroup => this.Settings.Workgroup.Length == 0
            ? "primary" : this.Settings.Workgroup;

        /// <summary>
        /// Returns the parsed reply for any status below 400. Otherwise it throws an AwsException
        /// carrying the error type, unless the reply is throttling that can still be retried.
        /// </summary>
        public JObject Call(string action, JObject parameters) {
            double delay = 0.2;
            // The request is rebuilt and signed anew on every pass. Throttling waits 0.2, 0.4,
            // 0.8, 1.6, 3.2 and 6.4 seconds; the next delay would be 12.8, so a seventh throttled
            // reply is thrown.
            while (true) {
                AwsRequest request =
                    new("POST", this.endpoint) { Timeout = TimeSpan.FromSeconds(60) };
                request.SetHeader("Content-Type", "application/x-amz-json-1.1");
                request.SetHeader("X-Amz-Target", "AmazonAthena." + action);
                request.Body = Encoding.UTF8.GetBytes(
                    parameters.ToString(Formatting.None));
                new AwsSigner(this.credentials.Credentials(), "athena",
                              this.Settings.Region).Sign(request);
                (byte[] data, int status) = AwsHttp.Send(request, this.client);
                JObject json;
                // An unparsable body becomes an empty object, so the error path below still yields
                // a message, falling back to text such as "HTTP 500" built from the status.
                try {
                    json = AwsJson.Parse(Encoding.UTF8.GetString(data));
                } catch (Exception) {
                    json = [];
                }
                if (status < 400) {
                    return json;
                }
                // Keeps the part after the last '#', so "com.amazonaws.athena#ThrottlingException"
                // becomes "ThrottlingException".
                string type = (AthenaTable.Text(json["__type"]) ?? "").Split('#').Last();
                string message = AthenaTable.Text(json["Message"])
                    ?? AthenaTable.Text(json["message"]) ?? $"HTTP {status}";
                if ((type == "ThrottlingException"
                     || type == "TooManyRequestsException" || status == 429)
                    && delay < 10) {
                    Thread.Sleep(TimeSpan.FromSeconds(delay));
                    delay *= 2;
                    continue;
                }
                throw new AwsException(AwsErrorKind.Service, message, type);
            }
        }

        public string StartQuery(string sql) {
            // Each StartQuery call gets a fresh token. Call's retries resend the same parameters,
            // so a throttled retry carries the same token.
            JObject parameters = new() {
                ["ClientRequestToken"] = Guid.NewGuid().ToString(),
                ["QueryString"] = sql,
                ["WorkGroup"] = this.Workgroup,
                ["QueryExecutionContext"] = new JObject() {
                    ["Catalog"] = this.Settings.Catalog,
                    ["Database"] = this.Settings.Database,
                },
            };
            // Sent only when an output location is configured and the workgroup hasn't been found
            // to manage or enforce its own results.
            if (this.Settings.OutputLocation.Length > 0 && !UsesWorkGroupResults) {
                parameters["ResultConfiguration"] =
                    new JObject() { ["OutputLocation"] = this.Settings.OutputLocation };
            }
            JObject json = Call("StartQueryExecution", parameters);
            return AthenaTable.Text(json["QueryExecutionId"])
                ?? throw new AwsException(AwsErrorKind.Service,
                                          "Athena started no query.", "");
        }

        /// <summary>
        /// Must run before StartQuery to affect it. Lacking permission to read the workgroup is not
        /// an error: the client then supplies its own output location.
        /// </summary>
        public void LoadWorkGroup() {
            JObject json;
            try {
                json = Call("GetWorkGroup", new JObject() { ["WorkGroup"] = this.Workgroup });
            } catch (AwsException e) when (e.Kind == AwsErrorKind.Service &&
                                           e.Type == "AccessDeniedException") {
                this.UsesWorkGroupResults = false;
                return;
            }
            JObject work = json["WorkGroup"] as JObject ?? [];
            if ((AthenaTable.Text(work["State"]) ?? "").ToUpperInvariant() == "DISABLED") {
                throw new AwsException(AwsErrorKind.Service,
                                       $"The workgroup {this.Workgroup} is disabled.", "");
            }
            JObject configuration = work["Configuration"] as JObject ?? [];
            bool managed = IsTrue(
                (configuration["ManagedQueryResultsConfiguration"] as JObject)?["Enabled"]);
            bool enforced = IsTrue(configuration["EnforceWorkGroupConfiguration"]);
            // Either managed results or an enforced workgroup configuration means the workgroup
            // decides where results go.
            this.UsesWorkGroupResults = managed || enforced;
        }

        /// <summary>
        /// Polls until SUCCEEDED, FAILED or CANCELLED; any other state waits 0.1, 0.2, 0.4 and 0.8
        /// seconds, then 1 second between each later poll. isStopped is checked before each poll,
        /// and a stop request first asks Athena to stop the query, then throws.
        /// </summary>
        public AthenaExecution WaitForQuery(string id, Func<bool> isStopped) {
            double delay = 0.1;
            while (true) {
                if (isStopped()) {
                    this.StopQuery(id);
                    throw AwsException.Cancelled();
                }
                JObject execution = this.Call("GetQueryExecution", new JObject() {
                    ["QueryExecutionId"] = id,
                })["QueryExecution"] as JObject ?? [];
                JObject status = execution["Status"] as JObject ?? [];
                JObject stats = execution["Statistics"] as JObject ?? [];
                switch (AthenaTable.Text(status["State"]) ?? "") {
                    case "SUCCEEDED":
                        // A missing or non-numeric scanned size is reported as 0.
                        JValue? scanned = stats["DataScannedInBytes"] as JValue;
                        long bytes = scanned != null && (
                            scanned.Type == JTokenType.Integer ||
                            scanned.Type == JTokenType.Float)
                            ? Convert.ToInt64(scanned.Value) : 0;
                        return new AthenaExecution(id,
                            AthenaTable.Text(execution["StatementType"]) ?? "", bytes);
                    case "FAILED":
                        throw new AwsException(AwsErrorKind.Service,
                            AthenaTable.Text(status["StateChangeReason"])
                                ?? "The query failed.", "");
                    case "CANCELLED":
                        throw AwsException.Cancelled();
                }
                Thread.Sleep(TimeSpan.FromSeconds(delay));
                delay = Math.Min(delay * 2, 1);
            }
        }

        /// <summary>
        /// Errors are swallowed, so the cancellation exception thrown by WaitForQuery is the one
        /// the caller sees.
        /// </summary>
        public void StopQuery(string id) {
            try {
                this.Call("StopQueryExecution",
                    new JObject() { ["QueryExecutionId"] = id });
            } catch (Exception) {
                // Best effort.
            }
        }

        public AthenaPage Results(AthenaExecution execution, string? nextToken) {
            JObject parameters = new() {
                ["QueryExecutionId"] = execution.Id,
                ["MaxResults"] = 1000,
            };
            if (nextToken != null) {
                parameters["NextToken"] = nextToken;
            }
            JObject json = this.Call("GetQueryResults", parameters);
            JObject set = json["ResultSet"] as JObject ?? [];
            // Label is preferred over Name, and a column without a type is read as varchar.
            List<(string Name, string Type)> columns = [
                .. ((set["ResultSetMetadata"] as JObject)?["ColumnInfo"] as JArray
                    ?? []).OfType<JObject>().Select(info => (
                    AthenaTable.Text(info["Label"]) ?? AthenaTable.Text(info["Name"]) ?? "",
                    AthenaTable.Text(info["Type"]) ?? "varchar")),
            ];
            // A datum without VarCharValue yields null, so row lists may hold nulls despite their
            // declared type.
            List<List<string>> rows = [
                .. (set["Rows"] as JArray ?? []).OfType<JObject>().Select(row =>
                    (row["Data"] as JArray ?? [])
                        .Select(datum => AthenaTable.Text(
                            (datum as JObject)?["VarCharValue"]))
                        .ToList()),
            ];
            // Remove the header row Athena repeats on the first page of a DML result.
            if (nextToken == null && execution.StatementType == "DML" && rows.Count > 0) {
                List<string?> first = rows[0];
                // The row is dropped only when it matches the column names one for one. A first
                // row that differs in any cell or in length is kept.
                if (first.Count == columns.Count && first
                        .Zip(columns, (value, column) => value == column.Name)
                        .All(same => same)) {
                    rows.RemoveAt(0);
                }
            }
            // Only a numeric UpdateCount is kept; otherwise the page reports null.
            long? count = json["UpdateCount"] is JValue update &&
                          (update.Type == JTokenType.Integer ||
                           update.Type == JTokenType.Float)
                ? Convert.ToInt64(update.Value) : null;
            return new AthenaPage(
                columns,
                rows,
                AthenaTable.Text(json["NextToken"]),
                count);
        }

        public List<string> ListDatabases() {
            List<string> databases = [];
            string? token = null;
            // Fetches 50 names per request and follows NextToken until a reply has none. Entries
            // without a string Name are skipped.
            do {
                JObject parameters = new() {
                    ["CatalogName"] = this.Settings.Catalog,
                    ["MaxResults"] = 50,
                };
                if (token != null) {
                    parameters["NextToken"] = token;
                }
                JObject json = this.Call("ListDatabases", parameters);
                databases.AddRange((json["DatabaseList"] as JArray ?? [])
                    .OfType<JObject>().Select(
                        database => AthenaTable.Text(database["Name"]))
                    .Where(name => name != null)
                    .Select(name => name!));
                token = AthenaTable.Text(json["NextToken"]);
            } while (token != null);
            return databases;
        }

        public List<AthenaTable> ListTables(string database) {
            List<AthenaTable> tables = [];
            string? token = null;
            // Pages like ListDatabases, 50 tables per request.
            do {
                JObject parameters = new() {
                    ["CatalogName"] = this.Settings.Catalog,
                    ["DatabaseName"] = database,
                    ["MaxResults"] = 50,
                };
                if (token != null) {
                    parameters["NextToken"] = token;
                }
                JObject json = this.Call("ListTableMetadata", parameters);
                tables.AddRange((json["TableMetadataList"] as JArray ?? [])
                    .OfType<JObject>().Select(table => new AthenaTable(table)));
                token = AthenaTable.Text(json["NextToken"]);
            } while (token != null);
            return tables;
        }

        public AthenaTable Table(string database, string name) {
            JObject json = this.Call("GetTableMetadata", new JObject() {
                ["CatalogName"] = this.Settings.Catalog,
                ["DatabaseName"] = database,
                ["TableName"] = name,
            });
            // A reply without TableMetadata yields a table with an empty name and no columns, not
            // an error.
            return new AthenaTable(json["TableMetadata"] as JObject ?? []);
        }

        /// <summary>
        /// The reply is discarded. The check relies on Call throwing for an error status.
        /// </summary>
        public void CheckDatabase(string database) {
            this.Call("GetDatabase", new JObject() {
                ["CatalogName"] = this.Settings.Catalog,
                ["DatabaseName"] = database,
            });
        }

        internal static bool IsTrue(JToken? token) {
            // Only a JSON boolean true counts; the string "true" or the number 1 give false.
            return token?.Type == JTokenType.Boolean && (bool)token;
        }
    }

    /// <summary>
    /// Describes where credentials come from: either an explicit key pair or a named profile. It
    /// can be built only through the two factory methods, since the constructor is private.
    /// </summary>
    internal sealed class AwsCredentialSource {
        private AwsCredentialSource(string accessKeyId, string secretAccessKey,
                                    string? profile) {
            this.AccessKeyId = accessKeyId;
            this.SecretAccessKey = secretAccessKey;
            this.Profile = profile;
        }
        public string AccessKeyId { get; }
        public string SecretAccessKey { get; }
        public string? Profile { get; }

        public static AwsCredentialSource Keys(string accessKeyId,
                                               string secretAccessKey) =>
            new(accessKeyId, secretAccessKey, null);
        public static AwsCredentialSource FromProfile(string name) =>
            new("", "", name);
    }
}
