using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The Elasticsearch driver (ESDatabase) against the Elasticsearch stand-in on 127.0.0.1:19200
    /// (stubs/ElasticsearchServer, user melsa, password melsa-pass; tests/servers.sh), reached the
    /// way FormElasticSearch's Test connection reaches it: the normalised URL in the host field, its
    /// port, user and password, TLS disabled, then the session's Init(false). Each test has its own
    /// index, whose documents are written through the REST API before the app reads them. The
    /// document view's commit is taken below its windows: a field edited as
    /// ElasticDocumentViewPolicy.ApplyPreparedBatch writes it (undo entry, row.Update,
    /// item.AddUpdateRows), a document added and one deleted as the grid does, then
    /// WorkspaceController.CommitQueries' statements (DatabaseHelper.GenerateSQL, ProcessWithTransaction).
    /// </summary>
    public class ElasticSearchDriverTests : IDisposable
    {
        private const string Endpoint = "http://127.0.0.1:19200";
        private readonly string index = "s2es_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private DatabaseService service;

        /// <summary>A request straight to the REST API, past the driver.</summary>
        private static string Rest(HttpMethod method, string path, string json)
        {
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(method, Endpoint + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("melsa:melsa-pass")));
            using var response = http.Send(request);
            Assert.True(response.IsSuccessStatusCode, path);
            return response.Content.ReadAsStringAsync().Result;
        }

        private async Task Open()
        {
            Rest(HttpMethod.Put, "/" + index + "/_create/1?refresh=wait_for", "{\"name\":\"Zoë 東京\",\"price\":12.5,\"qty\":3}");
            Rest(HttpMethod.Put, "/" + index + "/_create/2?refresh=wait_for", "{\"name\":\"Bo\",\"price\":null,\"qty\":5}");
            // FormElasticSearch.BuildConnection with TLS disabled.
            service = await TestSessions.FormConnect(new Connection
            {
                Name = "Elasticsearch stand-in", DriverName = "ElasticSearch", DatabaseHost = Endpoint, DatabasePort = "19200",
                DatabaseUser = "melsa", DatabasePassword = "melsa-pass", Database = "", DatabasePasswordMode = 0, tLSMode = 0, TlsKeyPaths = new(),
            });
        }

        /// <summary>The table tab opening the index: its mapping, then its first page of documents.</summary>
        private (SQLItem item, List<RowInterface> rows, Dictionary<string, ColumnInterface> columns) OpenTable()
        {
            var item = service.Tables.Single(t => t.Name == index);
            service.LoadTableMetaData(item);
            var page = service.ExecuteQuery(service.FetchRowQuery(item, null, 0, 100, "", "", false));
            Assert.True(page.Status == 0, page.Message);
            return (item, page.Rows, page.Columns.ToDictionary(c => c.Name));
        }

        private static string Line(RowInterface row, params string[] names) => string.Join("|", names.Select(n => row.Raw(n) ?? "∅"));

        /// <summary>WorkspaceController.CommitChangesCore and CommitQueries below their windows.</summary>
        private (bool ok, QueryResultInterface error) Commit()
        {
            DatabaseChangeFinalizeScope.Capture(service);
            var queries = DatabaseHelper.GenerateSQL(service, out var singleRowQueries, out _);
            var (ok, error) = service.ProcessWithTransaction(queries.Select(query => new QueryParams(query, QueryType.Data)
            {
                ExpectedMaxRows = singleRowQueries.Contains(query) ? 1 : null
            }));
            if (ok) DatabaseHelper.DiscardChanges(service);
            return (ok, error);
        }

        /// <summary>A document field changed in the document view (ElasticDocumentViewPolicy.Write for a text or number).</summary>
        private void Edit(SQLItem item, RowInterface row, ColumnInterface column, string text)
        {
            service.AddUndoStack(item, RowType.Data, row, column, ActionType.Modified);
            row.Update(text, column.Index);
            item.AddUpdateRows(new List<RowInterface> { row }, RowType.Data);
        }

        public void Dispose() => service?.Shutdown();

        [Fact]
        public async Task ConnectListsIndicesAndReadsDocumentsInTheTableTabAndSqlInTheEditor()
        {
            await Open();
            Assert.Equal("Elasticsearch 8.0.0-stand-in", service.database.ServerInfo());
            Assert.Contains(index, service.Tables.Select(t => t.Name));

            var (_, rows, columns) = OpenTable();
            Assert.Equal(new[] { "_id", "_index", "_score", "_routing", "name", "price", "qty" }.OrderBy(n => n), columns.Keys.OrderBy(n => n));
            Assert.Equal(new[] { "1|Zoë 東京|12.5|3", "2|Bo|∅|5" }, rows.Select(r => Line(r, "_id", "name", "price", "qty")));

            // SQL in the query editor, and one the server refuses, with its text.
            var sql = service.ExecuteQuery(new QueryParams("SELECT name, price FROM \"" + index + "\" ORDER BY qty DESC;", QueryType.Data, "", null, QuerySyntax.Command));
            Assert.True(sql.Status == 0, sql.Message);
            Assert.Equal(new[] { "Bo|∅", "Zoë 東京|12.5" }, sql.Rows.Select(r => Line(r, "name", "price")));
            var failed = service.ExecuteQuery(new QueryParams("SELECT * FROM nosuch", QueryType.Data, "", null, QuerySyntax.Command));
            Assert.Equal((1, "Elasticsearch HTTP 400: Found 1 problem\nno such table: nosuch"), (failed.Status, failed.Message));
        }

        [Fact]
        public async Task SqlAndWholeIndexReadsGoOnAcrossPages()
        {
            await Open();
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("melsa:melsa-pass")));
                for (var id = 3; id <= 1003; id++)
                    Assert.True(http.PutAsync(Endpoint + "/" + index + "/_create/" + id, new StringContent("{\"name\":\"n" + id + "\",\"qty\":" + id + "}", Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            }

            // The editor's SQL: 1000 rows, then the rest through the cursor, the last page marked finished.
            var pages = new List<(bool finished, QueryResultInterface result)>();
            service.ExecuteQuery(new QueryParams("SELECT qty FROM \"" + index + "\" ORDER BY qty", QueryType.Data, "", null, QuerySyntax.Command), (finished, result) => pages.Add((finished, result)));
            Assert.Equal(new[] { (false, 1000), (true, 3) }, pages.Select(p => (p.finished, p.result.Rows.Count)));
            Assert.Equal("1003", pages[1].result.Rows[2].Raw("qty"));

            // All the documents, as an export reads the index: point-in-time pages of 500, then the total.
            var item = service.Tables.Single(t => t.Name == index);
            var rows = new List<RowInterface>();
            QueryResultInterface last = null;
            service.ExecuteQuery(service.FetchRowQuery(item, null, false, 0), (finished, result) => { if (finished) last = result; else rows.AddRange(result.Rows); });
            Assert.True(last.Status == 0, last.Message);
            Assert.Equal(1003, last.RecordsAffected);
            Assert.Equal(Enumerable.Range(1, 1003).Select(n => n.ToString()), rows.Select(r => r.Raw("_id")).OrderBy(id => int.Parse(id)));
        }

        [Fact]
        public async Task DocumentEditsAddsAndDeletesAreWrittenOnCommit()
        {
            await Open();
            var (item, rows, columns) = OpenTable();
            Edit(item, rows[0], columns["name"], "Zoë «mis à jour»");
            Edit(item, rows[0], columns["price"], "13.75");
            var added = item.AddEmptyRow(RowType.Data, columns.Values.OrderBy(c => c.Index).ToList(), new List<string>(), false);
            Edit(item, added, columns["name"], "Émile");
            Edit(item, added, columns["qty"], "4");
            rows[1].WillDelete = true;
            item.AddUpdateRow(RowType.Data, rows[1]);

            var (ok, error) = Commit();
            Assert.True(ok, error?.Message);

            var (_, after, _) = OpenTable();
            Assert.Equal(new[] { "1|Zoë «mis à jour»|13.75|3", "Émile|∅|4" },
                new[] { Line(after[0], "_id", "name", "price", "qty"), Line(after[1], "name", "price", "qty") });
            Assert.Equal(2, after.Count);
        }

        [Fact]
        public async Task ADocumentChangedOnTheServerSinceItWasReadIsNotOverwritten()
        {
            await Open();
            var (item, rows, columns) = OpenTable();
            Rest(HttpMethod.Post, "/" + index + "/_update/1?refresh=wait_for", "{\"doc\":{\"qty\":30}}");

            Edit(item, rows[0], columns["qty"], "4");
            var (ok, error) = Commit();

            Assert.False(ok);
            Assert.Equal("Elasticsearch HTTP 409: [1]: version conflict, required seqNo [0], primary term [1]. current document has seqNo [2] and primary term [1]", error.Message);
            Assert.Equal("30", OpenTable().rows[0].Raw("qty"));
        }
    }
}
