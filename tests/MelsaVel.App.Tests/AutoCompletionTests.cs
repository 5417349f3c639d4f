using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace.Control;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The query editor's SQL completion (AutoCompletionService, AutoCompletionSource) against a
    /// PostgreSQL session with real tables in this test's own schema (127.0.0.1:54321, dropped at
    /// the end). The session is set up as PostgresDriverTests sets it up (PGDatabase, ReloadData,
    /// and the keyword list DatabaseService.Init builds). The editor itself (TextEditor, a WPF
    /// control) cannot be created here, nor can the popup be shown (it needs the dispatcher), so
    /// the request is built as ShowAutoCompletion builds it on a keystroke: the statement around
    /// the caret (each text here is one statement, so its range is the whole text: the editor's
    /// TextEditor.GetCurrentQueryRange is static but sits on the WPF control, whose type cannot
    /// load here), the typed word and the "table." / "schema.table." names before the caret, and
    /// the session's tables. It goes to the same private worker step the service runs
    /// (GetCompletionItemsAsync without a name before the dot, GetCompletionTablesAndColumnsAsync
    /// with one), by reflection since both are private.
    /// </summary>
    [Collection("App settings")]
    public class AutoCompletionTests : IDisposable
    {
        private static readonly Type RequestType = typeof(AutoCompletionService).GetNestedType("CompletionRequest", BindingFlags.NonPublic);
        private readonly string schema = "s2ac_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "PostgreSQL", LazyLoadSchemaItems = 1 });
        private readonly PGDatabase database = new PGDatabase();
        private readonly AutoCompletionService completion = new AutoCompletionService();

        public AutoCompletionTests()
        {
            TestSessions.Connect(service, database, TestSessions.PostgresParams(), schema);
            var made = service.ExecuteQuery(new QueryParams(
                "CREATE SCHEMA " + schema + ";" +
                " CREATE TABLE " + schema + ".customers (id integer PRIMARY KEY, name text, email text);" +
                " CREATE TABLE " + schema + ".orders (id integer PRIMARY KEY, customer_id integer REFERENCES " + schema + ".customers (id), total numeric(8,2));" +
                " CREATE TABLE " + schema + ".\"Order Items\" (order_id integer, \"SKU\" text);" +
                " CREATE TABLE " + schema + ".staff (id integer PRIMARY KEY, manager_id integer REFERENCES " + schema + ".staff (id));"));
            Assert.True(made.Status == 0, made.Message);
            service.CompletionSource.BuildWordItems(service);
            service.ReloadData();
            completion.DatabaseSv = service;
        }

        public void Dispose()
        {
            TestSessions.DropSchemaAndClose(service, database, schema);
        }

        /// <summary>
        /// Asks for completions with the caret at '|' in <paramref name="text"/>, the typed word and
        /// the names before the dot as the editor reads them there.
        /// </summary>
        private List<CompletionItem> Ask(string text, string word, string table = "", string schemaName = "")
        {
            int caret = text.IndexOf('|');
            text = text.Remove(caret, 1);
            return Run(Request(text, new TPEditorRange(0, text.Length), caret, word, table, schemaName));
        }

        private object Request(string query, TPEditorRange range, int caret, string word, string table, string schemaName)
        {
            object request = Activator.CreateInstance(RequestType, true);
            void Set(string name, object value) => RequestType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(request, value);
            Set("DatabaseService", service);
            Set("Database", service.database);
            Set("DatabaseName", service.DatabaseName);
            Set("SchemaName", service.SchemaName);
            Set("QueryRange", range);
            Set("Query", query);
            Set("SelectionStart", caret);
            Set("Word", word);
            Set("Table", table);
            Set("Schema", schemaName);
            Set("Tables", service.Tables.ToList());
            return request;
        }

        /// <summary>The worker's step: items for a plain word, or for a word after "name.".</summary>
        private List<CompletionItem> Run(object request)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            object Field(string name) => RequestType.GetField(name, flags).GetValue(request);
            string Get(string name) => (string)Field(name);
            var caret = (int)Field("SelectionStart");
            var tables = (List<SQLItem>)Field("Tables");
            Task<List<CompletionItem>> task = string.IsNullOrEmpty(Get("Table"))
                ? (Task<List<CompletionItem>>)typeof(AutoCompletionService).GetMethod("GetCompletionItemsAsync", flags)
                    .Invoke(completion, new object[] { Get("Word"), Get("Query"), caret, tables, request })
                : (Task<List<CompletionItem>>)typeof(AutoCompletionService).GetMethod("GetCompletionTablesAndColumnsAsync", flags)
                    .Invoke(completion, new object[] { Get("Schema"), Get("Table"), Get("Word"), caret, Get("Query"), tables, request });
            Assert.True(task.Wait(TimeSpan.FromSeconds(20)));
            return task.Result;
        }

        private static List<(string, string)> Entries(IEnumerable<CompletionItem> items) => items.Select(i => (i.Text, i.Type)).ToList();

        [Fact]
        public void OffersKeywordsTablesAndTheColumnsOfTheStatementsTables()
        {
            // A keyword at the start of the text.
            Assert.Equal(("select", "keyword"), Entries(Ask("SEL|", "SEL")).First());

            // After FROM, the session's tables, the best match first.
            var tables = Ask("SELECT * FROM cust|", "cust");
            Assert.Equal(("customers", "table"), Entries(tables).First());
            Assert.Equal(schema, tables.First().Content);

            // A table named in the statement brings its columns (fetched from the server), with their types.
            var columns = Ask("SELECT tot| FROM orders;", "tot");
            var total = columns.Single(i => i.Type == "column");
            Assert.Equal(("total", "numeric"), (total.Text, total.Content));

            // After "alias.", the columns of the aliased table and "*", alphabetically.
            Assert.Equal(new[] { ("*", "column"), ("customer_id", "column"), ("id", "column"), ("total", "column") },
                Entries(Ask("SELECT o.| FROM orders o WHERE o.id = 1", "", "o")));
        }

        [Fact]
        public void AliasAfterAsOfAQuotedTableNameAndSchemaQualifiedNames()
        {
            // The alias stands after AS; the table is a quoted name.
            Assert.Equal(new[] { "*", "order_id", "SKU" },
                Ask("SELECT oi.| FROM \"Order Items\" AS oi", "", "oi").Select(i => i.Text));

            // "schema." offers the tables of that schema.
            Assert.Equal(new[] { "customers", "Order Items", "orders", "staff" },
                Ask("SELECT * FROM " + schema + ".|", "", schema).Select(i => i.Text));

            // "schema.table." offers the table's columns only when the table is in that schema.
            Assert.Equal(new[] { "*", "email", "id", "name" },
                Ask("SELECT " + schema + ".customers.| FROM " + schema + ".customers", "", "customers", schema).Select(i => i.Text));
            Assert.Empty(Ask("SELECT public.customers.| FROM customers", "", "customers", "public"));
        }

        [Fact]
        public void TypedWordFiltersColumnsByFuzzyScoreBestFirst()
        {
            // "cid" is no prefix of customer_id but its letters come in order; "*" is left out once
            // a word is typed.
            Assert.Equal(new[] { "customer_id" }, Ask("SELECT o.cid| FROM orders o", "cid", "o").Select(i => i.Text));
            // Letters out of order match nothing.
            Assert.Empty(Ask("SELECT o.dic| FROM orders o", "dic", "o"));
            // The closer match ranks first: "id" exactly, then customer_id.
            Assert.Equal(new[] { "id", "customer_id" }, Ask("SELECT o.id| FROM orders o", "id", "o").Select(i => i.Text));
        }

        [Fact]
        public void NothingIsOfferedInsideAString()
        {
            Assert.Empty(Ask("SELECT * FROM orders WHERE note = 'cust|", "cust"));
            Assert.Empty(Ask("SELECT * FROM orders o WHERE note = 'o.|'", "", "o"));
        }

        [Fact]
        public void RecentlyChosenEntriesRankFirstAndSettingsLeaveOutKeywordsOrTables()
        {
            var setting = AppDelegate.AppSetting;
            (List<string> recent, bool noTable, bool noKeyword) = (setting.RecentMatchedKeywords, setting.DisableAutocompleteForTable, setting.DisableAutocompleteForKeyword);
            try
            {
                // Chosen later ranks higher. (Below them the rest may lose their score order: the
                // code's own comment says that sort is not stable.)
                setting.RecentMatchedKeywords = new List<string> { "customers", "count" };
                var ranked = Ask("SELECT * FROM orders WHERE c|", "c");
                Assert.Equal(new[] { "count", "customers" }, ranked.Take(2).Select(i => i.Text));
                setting.RecentMatchedKeywords = new List<string>();

                setting.DisableAutocompleteForTable = true;
                var noTables = Entries(Ask("SELECT * FROM cust|", "cust"));
                Assert.DoesNotContain(("customers", "table"), noTables);
                Assert.Contains(noTables, e => e.Item2 == "keyword");

                setting.DisableAutocompleteForTable = false;
                setting.DisableAutocompleteForKeyword = true;
                var noKeywords = Entries(Ask("SELECT * FROM cust|", "cust"));
                Assert.Contains(("customers", "table"), noKeywords);
                Assert.DoesNotContain(noKeywords, e => e.Item2 == "keyword");
            }
            finally
            {
                (setting.RecentMatchedKeywords, setting.DisableAutocompleteForTable, setting.DisableAutocompleteForKeyword) = (recent, noTable, noKeyword);
            }
        }

        [Fact]
        public void JoinOffersTheForeignKeysOfTheStatementsTableOnBothSides()
        {
            // orders refers to customers: the key's parent is joined to the child under its alias.
            Assert.Equal("JOIN customers ON o.customer_id = customers.id",
                Ask("SELECT * FROM orders o join|", "join").First().Text);
            // staff refers to itself: the table in the statement is the parent, the child is joined.
            Assert.Equal("JOIN staff ON s.id = staff.manager_id",
                Ask("SELECT * FROM staff s join|", "join").First().Text);
        }

        [Fact]
        public void ARequestForASchemaNoLongerShownOffersNothing()
        {
            int caret = "SELECT o.".Length;
            string text = "SELECT o. FROM orders o";
            object request = Request(text, new TPEditorRange(0, text.Length), caret, "", "o", "");
            // The sidebar switched to another schema after the keystroke: the tables the request
            // holds are not those on screen any more, and nothing is fetched for them.
            service.SchemaName = "public";
            Assert.Empty(Run(request));
            var orders = service.Tables.Single(t => t.Name == "orders");
            Assert.False(orders.IsColumnLoaded);
            Assert.Empty(orders.CachedStructure);
        }
    }
}
