using System;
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
    /// The InfluxDB driver (IXDatabase over InfluxDBClient) against the InfluxDB 3 stand-in on
    /// 127.0.0.1:18181 (stubs/InfluxDB3Server, token melsa-token; tests/servers.sh), reached the way
    /// FormInfluxDB's Test connection reaches it: the connection as BuildConnection fills it (the
    /// endpoint URL in the host field, port and user blank, the token as the password), then the
    /// session's Init(false), which picks the driver and loads the sidebar. The rows are written
    /// through InfluxDB 3's line-protocol endpoint (the app only reads); each test has its own database.
    /// </summary>
    public class InfluxDBDriverTests : IDisposable
    {
        private const string Endpoint = "http://127.0.0.1:18181";
        private readonly string db = "s2ix_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private DatabaseService service;

        private static void Write(string db, string lines)
        {
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint + "/api/v3/write_lp?db=" + db) { Content = new StringContent(lines, Encoding.UTF8) };
            request.Headers.Add("Authorization", "Bearer melsa-token");
            Assert.True(http.Send(request).IsSuccessStatusCode);
        }

        /// <summary>FormInfluxDB.BuildConnection with the TLS mode left disabled.</summary>
        private static Connection Form(string database) => new Connection
        {
            Name = "InfluxDB stand-in", DriverName = "InfluxDB", DatabaseHost = Endpoint, DatabasePort = "", DatabaseUser = "",
            DatabasePassword = "melsa-token", DatabasePasswordMode = 0, Database = database, tLSMode = 0, TlsKeyPaths = new(),
        };

        private static string Line(RowInterface row) => string.Join("|", row.AllColumns.Select(c => row.Raw(c.Index) ?? "∅"));

        public void Dispose() => service?.Shutdown();

        [Fact]
        public async Task ConnectListsDatabasesAndTablesAndReadsRowsInTheTableTabAndEditor()
        {
            Write(db, "weather,city=東京 temp=21.5,note=\"Zoë \\\"sunny\\\"\" 1700000000000000000\n"
                + "weather,city=Oslo temp=3.25 1700000060000000000\ncpu,host=a usage=7i 1700000000000000000");
            service = await TestSessions.FormConnect(Form(db));
            Assert.Equal("InfluxDB 3.0.0-stand-in", service.database.ServerInfo());

            // The sidebar: the database picker and the tables of the database.
            Assert.Contains(db, service.Databases.Select(d => d.Name));
            Assert.Equal(new[] { "cpu", "weather" }, service.Tables.Select(t => t.Name));

            // The table tab: the columns in the catalog's order, a field missing from a row as NULL.
            var page = service.ExecuteQuery(service.FetchRowQuery(service.Tables.Single(t => t.Name == "weather"), null, 0, 100, "", "", false));
            Assert.True(page.Status == 0, page.Message);
            Assert.Equal(new[] { "city", "note", "temp", "time" }, page.Columns.Select(c => c.Name));
            Assert.Equal(new[] { "東京|Zoë \"sunny\"|21.5|2023-11-14T22:13:20", "Oslo|∅|3.25|2023-11-14T22:14:20" }, page.Rows.Select(Line));

            // The query editor, and a statement the server refuses, with its own text.
            var rows = service.ExecuteQuery(new QueryParams("SELECT city, note FROM weather ORDER BY time DESC", QueryType.Data, "", null, QuerySyntax.Command));
            Assert.Equal(new[] { "Oslo|∅", "東京|Zoë \"sunny\"" }, rows.Rows.Select(Line));
            var failed = service.ExecuteQuery(new QueryParams("SELECT * FROM nosuch", QueryType.Data, "", null, QuerySyntax.Command));
            Assert.Equal((1, "no such table: nosuch"), (failed.Status, failed.Message));
        }
    }
}
