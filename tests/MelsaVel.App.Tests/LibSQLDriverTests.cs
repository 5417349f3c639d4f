using System;
using System.Linq;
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
    /// The LibSQL driver (LSDatabase, Hrana over HTTP) against the libSQL stand-in on 127.0.0.1:18080
    /// (stubs/LibSQLServer, token melsa-token, one SQLite file; tests/servers.sh), reached the way
    /// FormLibSQL's Test connection reaches it: the URL in the host field, the token as the password,
    /// the fixed database "LibSQL", then the session's Init(false). Each test makes its own table
    /// through the query editor and drops it.
    /// </summary>
    public class LibSQLDriverTests : IDisposable
    {
        private readonly string table = "s2ls_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private DatabaseService service;

        /// <summary>FormLibSQL.BuildConnection.</summary>
        private static Connection Form() => new Connection
        {
            Name = "libSQL stand-in", DriverName = "LibSQL", DatabaseHost = "http://127.0.0.1:18080", DatabasePassword = "melsa-token", Database = "LibSQL",
        };

        private QueryResultInterface Run(string sql) => service.ExecuteQuery(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command));

        private static string Line(RowInterface row) => string.Join("|", row.AllColumns.Select(c => row.Raw(c.Index) ?? "∅"));

        public void Dispose()
        {
            if (service == null) return;
            Run("DROP TABLE IF EXISTS " + table);
            service.Shutdown();
        }

        [Fact]
        public async Task ConnectListsTablesAndReadsTypedRowsInTheTableTabAndEditor()
        {
            service = await TestSessions.FormConnect(Form());
            Assert.StartsWith("LibSQL 3.", service.database.ServerInfo());

            Assert.Equal(0, Run("CREATE TABLE " + table + " (id INTEGER PRIMARY KEY, name TEXT, price REAL, photo BLOB)").Status);
            Assert.Equal(0, Run("INSERT INTO " + table + " VALUES (1, 'Zoë 東京', 12.5, x'CAFE01'), (2, NULL, NULL, NULL)").Status);
            // The sidebar, reloaded as after a statement that changes the schema.
            service.ReloadData();
            Assert.Contains(table, service.Tables.Select(t => t.Name));

            // The table tab: integers sent as text, the float as a number, the blob as base64, NULLs.
            var page = service.ExecuteQuery(service.FetchRowQuery(service.Tables.Single(t => t.Name == table), null, 0, 100, "", "", false));
            Assert.True(page.Status == 0, page.Message);
            Assert.Equal(new[] { "id", "name", "price", "photo" }, page.Columns.Select(c => c.Name));
            Assert.Equal(new[] { "1|Zoë 東京|12.5|CAFE01", "2|∅|∅|∅" }, page.Rows.Select(Line));

            // The query editor, and a statement the server refuses, with its own text.
            var rows = Run("SELECT id, name FROM " + table + " WHERE price IS NULL");
            Assert.Equal(new[] { "2|∅" }, rows.Rows.Select(Line));
            // Its columns lead back to their table, as the result grid finds the table its edits go to.
            Assert.Equal(table, service.GetQueryTable(rows.Columns[1]).Table?.Name);
            var failed = Run("SELECT * FROM nosuch");
            Assert.Equal((1, "no such table: nosuch"), (failed.Status, failed.Message));
        }
    }
}
