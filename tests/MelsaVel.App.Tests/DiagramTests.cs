using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Diagram;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The ER diagram below its WPF board, against the PostgreSQL test server. DiagramController is
    /// a WPF control (its fields are Grids), and DiagramObjectModel, DiagramLayoutService and
    /// DiagramColorHelper use PresentationCore types (Brush, Color, FrameworkElement statics), whose
    /// module cannot load on Linux: the cards, the layout, the arrange modes and undo/redo's
    /// DiagramFlowCanvas.ApplyMove are not reached. What runs is the work they stand on:
    /// LoadAsync's service calls (ReloadData, LoadItems, LoadTablesMetaData with ApplyStructure's
    /// body) and the item data BuildDiagramModel turns into cards (ColumnsFor: logical rows through
    /// SQLItemColumn) and relations (AppendRelationsForSource: each key's column pairs); the key
    /// TryCommitDiagramForeignKeyCreate adds (DiagramToolService.KeyTableName names the tables),
    /// the SQL diagram_review_sql shows (DatabaseHelper.GenerateSQL) and the commit runs; and
    /// DiagramHistoryService's Push.
    /// </summary>
    public class DiagramTests : IDisposable
    {
        private readonly string schema = "s2dg_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "PostgreSQL", LazyLoadSchemaItems = 1 });
        private readonly PGDatabase database = new PGDatabase();

        public DiagramTests()
        {
            TestSessions.Connect(service, database, TestSessions.PostgresParams(), schema);
            var s = schema + ".";
            var result = service.ExecuteQuery(new QueryParams("CREATE SCHEMA " + schema + ";" +
                "CREATE TABLE " + s + "customers (id integer PRIMARY KEY, name text);" +
                "CREATE TABLE " + s + "orders (id integer PRIMARY KEY, customer_id integer REFERENCES " + s + "customers (id), placed date, payer integer, last_line integer);" +
                "CREATE TABLE " + s + "products (sku text UNIQUE, region integer, price numeric(8,2), PRIMARY KEY (region, sku));" +
                "CREATE TABLE " + s + "lines (id integer PRIMARY KEY, order_id integer REFERENCES " + s + "orders (id) ON DELETE CASCADE, line_sku text, line_region integer, " +
                "qty integer, buyer integer, FOREIGN KEY (line_sku, line_region) REFERENCES " + s + "products (sku, region));"));
            Assert.True(result.Status == 0, result.Message);
        }

        public void Dispose()
        {
            TestSessions.DropSchemaAndClose(service, database, schema);
        }

        /// <summary>
        /// LoadAsync's queue jobs in their order: schemas when the service has none yet (a commit
        /// reloads them itself), the schema's items, the diagram's filter (IsDiagramItem) and name
        /// order, then the metadata batch with ApplyStructure as its structure callback and, for
        /// the items it leaves, the one-by-one load (LoadTableMetaData, FetchStructure,
        /// ApplyStructure).
        /// </summary>
        private List<SQLItem> Load()
        {
            if (service.Schemas.Count == 0) service.ReloadData();
            Assert.Contains(schema, service.Schemas);
            service.LoadItems(service.DatabaseName, schema, service.connection.IsLazyLoadData());
            var items = service.Tables.Where(item => item.Schema == schema)
                .Where(item => (item.Type ?? "").ToLowerInvariant() is var type && (type.Contains("table") || type.Contains("view") || string.IsNullOrWhiteSpace(type)))
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Action<SQLItem, QueryResultInterface> applyStructure = (item, result) =>
            {
                DatabaseHelper.FormatStructureResult(service, item, result);
                item.CachedStructureResult = result;
                item.CachedStructure = result.Rows;
                item.IsColumnLoaded = result.Status == ErrorHandle.StatusCode.OK;
            };
            // PostgreSQL's connection runs no statement batches: every item comes back for the
            // one-by-one path.
            foreach (var item in service.LoadTablesMetaData(items, applyStructure))
            {
                service.LoadTableMetaData(item);
                item.MetaLoaded = true;
                var result = service.FetchStructure(item);
                if (result != null) applyStructure(item, result);
            }
            return items;
        }

        /// <summary>A card's lines as ColumnsFor reads them: logical order, pending deletes left out.</summary>
        private static List<string> Card(SQLItem item) => item.GetStructureRowsInLogicalOrder().Where(row => !row.WillDelete)
            .Concat(item.WillInsertColumns.Where(row => !row.WillDelete))
            .Select(row => new SQLItemColumn(item, row, item.LastPrimary))
            .Select(column => column.ColumnNameDisplay + " " + column.ColumnTypeDisplay).ToList();

        /// <summary>The lines AppendRelationsForSource draws: one per column pair of each key not being deleted.</summary>
        private static List<string> Relations(IEnumerable<SQLItem> items) => items.SelectMany(item => (item.ForeignKeys ?? new List<SQLForeignKey>())
                .Where(key => !key.WillDelete).Select(key => key.EditedForeignKey ?? key)
                .SelectMany(key => Enumerable.Range(0, Math.Min(key.ChildColumns.Count, key.ParentColumns.Count))
                    .Select(i => item.Name + "." + key.ChildColumns[i] + " -> " + key.ParentInfo().Item1 + "." + key.ParentInfo().Item2 + "." + key.ParentColumns[i] + " " + key.OnDelete)))
            .OrderBy(line => line, StringComparer.Ordinal).ToList();

        /// <summary>The key TryCommitDiagramForeignKeyCreate adds to the source table once the popover's choice passes.</summary>
        private void DrawForeignKey(SQLItem source, string sourceColumn, SQLItem target, string targetColumn, string onDelete)
        {
            source.ForeignKeys.Add(new SQLForeignKey("", target.Schema ?? "", DiagramToolService.KeyTableName(service, source, target),
                new List<string> { targetColumn }, source.Schema ?? "", DiagramToolService.KeyTableName(service, source, source),
                new List<string> { sourceColumn }, "NO ACTION", onDelete) { WillInsert = true });
            service.NotifyItemModelChanged();
        }

        /// <summary>What diagram_review_sql shows: every pending statement, blanks left out.</summary>
        private List<string> Review() => DatabaseHelper.GenerateSQL(service).Where(query => !string.IsNullOrWhiteSpace(query)).ToList();

        private SQLItem Item(List<SQLItem> items, string name) => items.Single(item => item.Name == name);

        [Fact]
        public void SchemaLoadsAsCardsWithTheirColumnsAndOneRelationPerForeignKeyColumnPair()
        {
            var items = Load();

            Assert.Equal(new[] { "customers", "lines", "orders", "products" }, items.Select(item => item.Name));
            Assert.All(items, item => Assert.True(item.MetaLoaded && item.IsColumnLoaded, item.Name));
            Assert.Equal(new[] { "id int4", "name text" }, Card(Item(items, "customers")));
            Assert.Equal(new[] { "id int4", "customer_id int4", "placed date", "payer int4", "last_line int4" }, Card(Item(items, "orders")));
            Assert.Equal(new[] { "sku text", "region int4", "price numeric" }, Card(Item(items, "products")));
            Assert.Equal(new[] { "id int4", "order_id int4", "line_sku text", "line_region int4", "qty int4", "buyer int4" },
                Card(Item(items, "lines")));
            // The composite key's pairs stay aligned although products' key lists region first.
            Assert.Equal(new[]
            {
                "lines.line_region -> " + schema + ".products.region NO ACTION",
                "lines.line_sku -> " + schema + ".products.sku NO ACTION",
                "lines.order_id -> " + schema + ".orders.id CASCADE",
                "orders.customer_id -> " + schema + ".customers.id NO ACTION",
            }, Relations(items));
        }

        [Fact]
        public void ForeignKeyDrawnBetweenTwoCardsIsTheReviewedSqlAndLandsInTheDatabase()
        {
            var items = Load();
            DrawForeignKey(Item(items, "lines"), "buyer", Item(items, "customers"), "id", "SET NULL");

            var t = "\"" + schema + "\".";
            Assert.Equal(new[] { "ALTER TABLE " + t + "\"lines\" ADD FOREIGN KEY (\"buyer\") REFERENCES " + t + "\"customers\" (\"id\") ON DELETE SET NULL;" }, Review());
            var (_, ok, error) = StructureEdit.Commit(service);
            Assert.True(ok, error?.Message);

            Assert.Empty(Review());
            Assert.Contains("lines.buyer -> " + schema + ".customers.id SET NULL", Relations(Load()));
        }

        [Fact]
        public void DrawnKeyNamesARenamedTableByWhetherItsRenameRunsFirst()
        {
            var items = Load();
            var orders = Item(items, "orders");
            // The commit renames the tables in the connection's order, each followed by its own
            // new keys: a table listed before orders is renamed before orders' keys run, one listed
            // after it is renamed after them. (The server's listing order decides which is which.)
            string Named(string table, string renamed) =>
                service.Tables.IndexOf(Item(items, table)) < service.Tables.IndexOf(orders) ? renamed : table;
            var (payer, lastLine) = (Named("customers", "clients"), Named("lines", "items"));
            Item(items, "customers").UpdateName("clients");
            Item(items, "lines").UpdateName("items");

            DrawForeignKey(orders, "payer", Item(items, "customers"), "id", "NO ACTION");
            DrawForeignKey(orders, "last_line", Item(items, "lines"), "id", "NO ACTION");

            var t = "\"" + schema + "\".";
            var sql = Review();
            Assert.Contains("ALTER TABLE " + t + "\"orders\" ADD FOREIGN KEY (\"payer\") REFERENCES " + t + "\"" + payer + "\" (\"id\");", sql);
            Assert.Contains("ALTER TABLE " + t + "\"orders\" ADD FOREIGN KEY (\"last_line\") REFERENCES " + t + "\"" + lastLine + "\" (\"id\");", sql);
            var (_, ok, error) = StructureEdit.Commit(service);
            Assert.True(ok, error?.Message);

            var relations = Relations(Load());
            Assert.Contains("orders.payer -> " + schema + ".clients.id NO ACTION", relations);
            Assert.Contains("orders.last_line -> " + schema + ".items.id NO ACTION", relations);
        }

        [Fact]
        public void DetachedLinesDropASavedKeyOrReAddItWithoutThePair()
        {
            var items = Load();
            // StageRemoveForeignKeyPair on saved keys: the last pair marks the key for deletion;
            // one pair of several goes into an edited copy, which replaces the key.
            var single = Item(items, "orders").ForeignKeys.Single();
            single.WillDelete = true;
            single.EditedForeignKey = null;
            var composite = Item(items, "lines").ForeignKeys.Single(key => key.ChildColumns.Count == 2);
            var updated = new SQLForeignKey(composite);
            var pair = updated.ChildColumns.IndexOf("line_region");
            updated.ChildColumns.RemoveAt(pair);
            updated.ParentColumns.RemoveAt(pair);
            composite.EditedForeignKey = composite.Equals(updated) ? null : updated;
            service.NotifyItemModelChanged();
            var drawn = new[]
            {
                "lines.line_sku -> " + schema + ".products.sku NO ACTION",
                "lines.order_id -> " + schema + ".orders.id CASCADE",
            };
            Assert.Equal(drawn, Relations(items));

            var t = "\"" + schema + "\".";
            var sql = Review();
            Assert.Equal(3, sql.Count);
            Assert.Contains("ALTER TABLE " + t + "\"orders\" DROP CONSTRAINT \"" + single.ConstraintName + "\";", sql);
            Assert.Equal(new[]
            {
                "ALTER TABLE " + t + "\"lines\" DROP CONSTRAINT \"" + composite.ConstraintName + "\";",
                "ALTER TABLE " + t + "\"lines\" ADD FOREIGN KEY (\"line_sku\") REFERENCES " + t + "\"products\" (\"sku\");",
            }, sql.Where(query => query.StartsWith("ALTER TABLE " + t + "\"lines\"", StringComparison.Ordinal)));
            var (_, ok, error) = StructureEdit.Commit(service);
            Assert.True(ok, error?.Message);

            Assert.Equal(drawn, Relations(Load()));
        }

        [Fact]
        public void KeyDrawnToANewTableUsesItsPendingNameAndRunsAfterItsCreate()
        {
            var items = Load();
            // AddTable's draft table, then renamed in the editor before the key is drawn.
            var draft = new SQLItem("", schema, "untitled_table_" + (service.Tables.Count + 1), "table", database) { WillInsert = true };
            draft.CreateTableStructure();
            service.AddTable(draft);
            service.AddUndoStack(draft, ActionType.Add);
            draft.UpdateName("skus");

            DrawForeignKey(Item(items, "lines"), "line_sku", draft, "id", "NO ACTION");

            var (sql, ok, error) = StructureEdit.Commit(service);
            Assert.True(ok, error?.Message);
            Assert.Equal(2, sql.Count);
            Assert.StartsWith("CREATE TABLE \"" + schema + "\".\"skus\"", sql[0]);
            Assert.EndsWith("REFERENCES \"" + schema + "\".\"skus\" (\"id\");", sql[1]);
            var loaded = Load();
            Assert.Equal(new[] { "id text" }, Card(Item(loaded, "skus")));
            Assert.Contains("lines.line_sku -> " + schema + ".skus.id NO ACTION", Relations(loaded));
        }

        /// <summary>
        /// A column added in a table's structure tab while the diagram is hidden: the service hands
        /// the diagram the change (PendingChangeAdded, kept until Activate), and Activate's model
        /// step (ApplyRowSnapshot: structure rows only, the item found again among the service's
        /// tables, the card's lines from ColumnsFor) shows the new column after the saved ones.
        /// </summary>
        [Fact]
        public void AColumnAddedWhileTheDiagramIsHiddenIsOnItsCardWhenShown()
        {
            var items = Load();
            var queued = new List<IChangeObject>();
            service.PendingChangeAdded += queued.Add;
            var customers = Item(items, "customers");
            var row = customers.AddEmptyRow(RowType.Structure, customers.CachedStructureResult.Columns, new List<string>(), false);
            service.AddUndoStack(customers, RowType.Structure, new List<RowInterface> { row }, null, new List<int> { 2 }, ActionType.Add);
            StructureEdit.Edit(customers, RowType.Structure, row, "column_name", "email");
            StructureEdit.Edit(customers, RowType.Structure, row, "data_type", "text");

            var change = Assert.Single(Assert.IsType<MultiRowsChangeObject>(Assert.Single(queued)).Objects);
            Assert.Equal(RowType.Structure, change.RowType);
            Assert.Same(customers, service.Tables.Single(table => table.Compare(change.Item)));
            Assert.Equal(new[] { "id int4", "name text", "email text" }, Card(customers));
        }

        [Fact]
        public void HistoryKeepsOnlyMovesThatHavePositionsBeforeAndAfter()
        {
            var history = new DiagramHistoryService();
            var at = new Dictionary<string, Point> { { "a", new Point(30, 30) } };
            history.Push(new DiagramMoveAction { Before = at });
            history.Push(new DiagramMoveAction { After = at });
            Assert.False(history.CanUndo);

            history.Push(new DiagramMoveAction { Before = at, After = new Dictionary<string, Point> { { "a", new Point(90, 60) } } });
            Assert.True(history.CanUndo);
            history.Clear();
            Assert.False(history.CanUndo);
        }
    }
}
