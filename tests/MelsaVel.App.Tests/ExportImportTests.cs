/*
 * Sends a three-row SQLite table through file exports and imports, then checks the written files
 * and the table contents that come back. Each test instance makes its own temp folder and database
 * file, creates and seeds them in the constructor and removes them in Dispose, so every xUnit test
 * starts from the same fresh rows. The export helpers write a file with the service's row queries
 * and DatabaseHelper's writers. The import helpers read a file back and return one result per
 * command run, so a test can see exactly where an import stopped. The PostgreSQL test opens its
 * own session in a throwaway schema, and the last tests call the JSON reader, write queue, Excel
 * writer and file naming directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Windows.Workspace;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Exports of a table or a query result to CSV, JSON, SQL and Excel files, and imports of CSV,
    /// JSON and SQL files into a table, on the SQLite driver with a temp file database, through the
    /// session (DatabaseService) the windows use. The windows themselves (ExportTableWindow,
    /// ExportResultWindow, ImportCsvWindow, ImportJsonWindow, ImportSQLWindow) are WPF windows that
    /// cannot be created here: each test takes the steps their Export/Import handlers take after the
    /// file dialog (the same service queries, the same DatabaseHelper writers and readers, the same
    /// option values), with the windows' default options unless it says otherwise.
    /// </summary>
    public class ExportImportTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each test its own folder, so database files and exports
        /// from different tests never share a path.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "melsavel-s2x-" + Guid.NewGuid().ToString("N"));
        private readonly SLDatabase database = new SLDatabase();
        /// <summary>
        /// The Connection carries only the driver name; the session gets its database object later,
        /// in Open.
        /// </summary>
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "SQLite" });

        public ExportImportTests()
        {
            Directory.CreateDirectory(dir);
            // The database file lives inside dir, which is why Dispose must close it before
            // deleting the folder.
            Open(service, database, Path.Combine(dir, "shop.db"));
            Run(service, "CREATE TABLE s2x_items (id INTEGER PRIMARY KEY, name TEXT, price REAL, note TEXT);");
            // The seed rows cover the cases the formats must keep. Row 1 has double quotes, a
            // comma, non-ASCII text and a note with a real line break built with char(10). Row 2
            // has NULL name and price and a comma in its note. Row 3 has a doubled single quote
            // that stores it's, and an empty note.
            Run(service, "INSERT INTO s2x_items VALUES (1, 'Zoë \"Z\" Ünal, 東京', 12.5, 'line 1' || char(10) || 'line 2'), (2, NULL, NULL, 'a,b'), (3, 'it''s', 0.25, '');");
        }

        public void Dispose()
        {
            // Close and Shutdown run before the delete, because the open database file is inside
            // the folder being removed.
            database.Close();
            service.Shutdown();
            Directory.Delete(dir, true);
        }

        private static void Open(DatabaseService sv, SLDatabase db, string file)
        {
            var p = TestSessions.SqliteParams(file);
            // LastError becomes the assertion message, so a failed connect reports the driver's
            // own error.
            Assert.True(db.Connect(p), db.LastError());
            // Every later query on sv runs against db only because of this assignment.
            sv.database = db;
        }

        private static QueryResultInterface Run(DatabaseService sv, string sql) => TestSessions.Run(sv, sql);

        /// <summary>
        /// The table is looked up in schema "main" of the shared SQLite database; the default name
        /// is the seeded table.
        /// </summary>
        private SQLItem Table(string name = "s2x_items") => new SQLItem("", "main", name, "table", database);

        private string PathOf(string name) => Path.Combine(dir, name);

        /// <summary>
        /// ExportTableWindow.Export up to the rows: the item's metadata, the columns from a one-row
        /// query (GetColumns), then every row of FetchRowQuery in the export's order, streamed
        /// (ExportContent/AppendData); the rows come with the columns of their result.
        /// </summary>
        private (List<ColumnInterface> cols, List<RowInterface> rows, List<ColumnInterface> rowColumns) FetchForExport(SQLItem item)
        {
            if (!item.MetaLoaded)
            {
                // The flag is set before the load, so a second export of the same item skips
                // reloading its metadata.
                item.MetaLoaded = true;
                service.LoadTableMetaData(item);
            }
            // Only the column names of this one-row result are used: for the CSV header, and as
            // the select list of the full query.
            var cols = service.ExecuteQuery(service.FetchRowQuery(item, 1)).Columns;
            var query = service.FetchRowQuery(item, cols.Select(c => c.Name).ToList(), -1, -1, "", "", false, AppDelegate.AppSetting.GetDefaultTableOrderByForExport());
            var rows = new List<RowInterface>();
            List<ColumnInterface> rowColumns = null;
            // The callback can run more than once, so the rows of every call are appended in
            // arrival order.
            service.ExecuteQuery(query, (finished, res) =>
            {
                Assert.NotEqual(QueryStatus.Error, res.Status);
                rows.AddRange(res.Rows);
                // The columns of the first call that has any are kept; later calls cannot replace
                // them, so every row is read with one column list.
                rowColumns ??= res.Columns.Count > 0 ? res.Columns : null;
            });
            // cols comes from the one-row probe and rowColumns from the full fetch; the CSV export
            // uses the first for its header and the second for its lines.
            return (cols, rows, rowColumns);
        }

        /// <summary>
        /// ExportTableWindow's CSV export (PrepareCSV, then WriteData per batch, appended through a
        /// TransferTextWriter). The defaults are the window's on a fresh setting: header on, the
        /// saved quote normalized by CsvExportOptionHelper (none saved: quote if needed), comma,
        /// "\n", ".", NULL as empty.
        /// </summary>
        private string ExportCsv(SQLItem item, string savedQuote = null, string delimiter = ",", string newLine = "\n",
            string decimalChar = ".", bool nullToEmpty = true, bool lineBreakToSpace = false)
        {
            string path = PathOf(item.Name + ".csv");
            string quote = CsvExportOptionHelper.NormalizeQuoteValue(savedQuote);
            var (cols, rows, rowColumns) = FetchForExport(item);
            // WriteFile starts the file with the header and the writer then appends to it, so a
            // file left at path from an earlier export has to go first.
            Assert.True(SystemService.DelFile(path));
            // The header names are quoted with the same quote as the values. With the quote ' and
            // ";" this gives 'id';'name';'price';'note' and then the newLine.
            Assert.True(SystemService.WriteFile(string.Join(delimiter, cols.Select(c => DatabaseUtils.AddQuote(c.Name, quote))) + newLine, path));
            using (var writer = new TransferTextWriter(path, true, Encoding.UTF8, 65536, () => false))
            {
                // The lines are joined by newLine, with nothing after the last one, so the file
                // ends with the last row's text and no line break.
                writer.Write(string.Join(newLine, rows.Select(row => DatabaseHelper.GetCSVLine(row, rowColumns, quote, delimiter, decimalChar, nullToEmpty, lineBreakToSpace, false))));
            }
            return path;
        }

        private static List<string[]> ReadCsv(string path)
        {
            using var reader = new StreamReader(path, Encoding.UTF8);
            // With no header record, the header line comes back as the first record, so the test
            // can compare it with the data rows.
            using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = false });
            var records = new List<string[]>();
            while (csv.Read()) records.Add(csv.Parser.Record);
            return records;
        }

        [Fact]
        public void TableExportsToCsvThatReadsBackAsTheTable()
        {
            string path = ExportCsv(Table());

            // Row 2's NULLs read back as empty fields because NULL is written as empty by default.
            // Row 1's quoted field keeps its comma, its inner double quotes and its line break.
            Assert.Equal(new[]
            {
                new[] { "id", "name", "price", "note" },
                new[] { "1", "Zoë \"Z\" Ünal, 東京", "12.5", "line 1\nline 2" },
                new[] { "2", "", "", "a,b" },
                new[] { "3", "it's", "0.25", "" },
            }, ReadCsv(path));
        }

        [Fact]
        public void ResultExportsToJsonArrayOfTypedObjects()
        {
            // ExportResultWindow: the rows of a query result, PrepareJSON's "[\n", the indented
            // objects joined by ",\n", then "\n]".
            var result = Run(service, "SELECT id, name, price, note FROM s2x_items ORDER BY id;");
            string path = PathOf("result.json");
            // WriteFile creates the file holding only the opening bracket; the writer below
            // appends the objects and the closing bracket after it.
            Assert.True(SystemService.WriteFile("[\n", path));
            using (var writer = new TransferTextWriter(path, true, Encoding.UTF8, 65536, () => false))
            {
                // Objects are joined by ",\n" with none after the last, so "\n]" closes a valid
                // array even when there is one row.
                writer.Write(string.Join(",\n", result.Rows.Select(row => DatabaseHelper.GetJSONLine(service, row, result.Columns, true))));
                writer.Write("\n]");
            }

            using var json = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            var rows = json.RootElement.EnumerateArray().ToList();
            Assert.Equal(3, rows.Count);
            // The values keep their JSON types: id is a number, price a double, and the NULLs of
            // row 2 are JSON null, not empty strings.
            Assert.Equal(1, rows[0].GetProperty("id").GetInt32());
            Assert.Equal("Zoë \"Z\" Ünal, 東京", rows[0].GetProperty("name").GetString());
            Assert.Equal(12.5, rows[0].GetProperty("price").GetDouble());
            Assert.Equal("line 1\nline 2", rows[0].GetProperty("note").GetString());
            Assert.Equal(JsonValueKind.Null, rows[1].GetProperty("name").ValueKind);
            Assert.Equal(JsonValueKind.Null, rows[1].GetProperty("price").ValueKind);
            // An empty text stays the empty string; only SQL NULL becomes JSON null.
            Assert.Equal("", rows[2].GetProperty("note").GetString());
        }

        /// <summary>
        /// ImportSQLWindow.StartImporting: the file through SqlImportReader and the tokenizer;
        /// statements are joined by "\n" into chunks of 500 (one on SQLite) under 1 MB, each run
        /// as a command; a failed chunk stops the import. Returns each chunk's result.
        /// </summary>
        private static List<QueryResultInterface> ImportSql(DatabaseService sv, string path)
        {
            // On SQLite each statement runs as a command of its own; other drivers take up to 500
            // statements per command.
            int batchSize = sv.connection.Driver() == SQLDriver.SQLite ? 1 : 500;
            var results = new List<QueryResultInterface>();
            var chunk = new List<string>();
            int chunkSize = 0;
            // Runs the chunk's statements joined by "\n" as one command, records the result and
            // empties the chunk so the size count starts again from zero.
            void Flush()
            {
                results.Add(sv.ExecuteQuery(new QueryParams(string.Join("\n", chunk), QueryType.Data, "", null, QuerySyntax.Command)));
                chunk.Clear();
                chunkSize = 0;
            }
            using var input = new SqlImportReader(path, new UTF8Encoding(true, true), CancellationToken.None);
            var tokenizer = new MelsaVel.Source.Tokenizers.StreamTokenizer(input.Reader);
            for (var token = tokenizer.GetNextToken(); token != null; token = tokenizer.GetNextToken())
            {
                string query = token.Value.Trim();
                // Blank tokens and bare semicolons are skipped and never count toward a chunk's
                // size or statement count.
                if (query == "" || query == ";") continue;
                // The byte count is taken on the untrimmed token, because the untrimmed text is
                // what goes into the chunk.
                int length = Encoding.UTF8.GetByteCount(token.Value);
                // The current chunk is sent before adding a statement that would bring it to
                // 1,000,000 bytes or past batchSize. On SQLite, with a batchSize of 1, every
                // statement after the first sends the one waiting before it.
                if (!(chunkSize + length < 1000000 && chunk.Count < batchSize)) Flush();
                // A failed chunk ends the loop before the current statement is queued, so no later
                // statement ever runs.
                if (results.Count > 0 && results.Last().Status != 0) break;
                chunk.Add(token.Value);
                chunkSize += length;
            }
            // The last chunk goes out only if it holds something and nothing has failed so far.
            if (chunkSize > 0 && (results.Count == 0 || results.Last().Status == 0)) Flush();
            tokenizer.Close();
            return results;
        }

        /// <summary>
        /// ExportTableWindow's SQL export with its default options (structure and content, no
        /// DROP): the header, the first creation statement, the rows' INSERTs, the statements
        /// after the first, the footer, appended to the file in that order.
        /// </summary>
        private string ExportSql(DatabaseService sv, SQLItem item, string name)
        {
            string path = PathOf(name);
            // The creation statements are fetched before the rows and written around them, as the
            // summary above describes.
            var creation = sv.FetchItemCreationStatementsForExporting(item);
            var cols = sv.ExecuteQuery(sv.FetchRowQuery(item, 1)).Columns;
            var rows = new List<RowInterface>();
            List<ColumnInterface> rowColumns = null;
            // This is the same full fetch as FetchForExport, but on the given session and without
            // loading the item's metadata first.
            sv.ExecuteQuery(sv.FetchRowQuery(item, cols.Select(c => c.Name).ToList(), -1, -1, "", "", false, AppDelegate.AppSetting.GetDefaultTableOrderByForExport()), (finished, res) =>
            {
                Assert.NotEqual(QueryStatus.Error, res.Status);
                rows.AddRange(res.Rows);
                rowColumns ??= res.Columns.Count > 0 ? res.Columns : null;
            });
            // The writer appends to the file, so an older file at the same path is removed before
            // anything is written.
            Assert.True(SystemService.DelFile(path));
            using var writer = new TransferTextWriter(path, true, Encoding.UTF8, 65536, () => false);
            writer.Write(sv.database.DumpDatabaseHeader());
            // Trailing semicolons are trimmed and exactly one is put back before a blank line:
            // "CREATE TABLE t (a int);;  " becomes "CREATE TABLE t (a int);" followed by "\n\n".
            if (creation.Count > 0) writer.Write($"{creation[0].Trim().TrimEnd(';')};\n\n");
            DatabaseHelper.WriteSQLLinesToWriter(writer, sv, item, rows, rowColumns);
            if (creation.Count > 1)
                writer.Write("\n\n" + string.Join("", creation.Skip(1).Select(s => s.Trim().TrimEnd(';') + ";\n\n")));
            writer.Write(sv.database.DumpDatabaseFooter());
            return path;
        }

        [Fact]
        public void TableExportsToSqlThatRestoresTheTable()
        {
            // On PostgreSQL, whose export writes the table's structure (SQLite's writes none).
            string schema = "s2x_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var pg = new PGDatabase();
            var pgSv = new DatabaseService(new Connection { DriverName = "PostgreSQL", LazyLoadSchemaItems = 1 });
            TestSessions.Connect(pgSv, pg, TestSessions.PostgresParams(), schema);
            try
            {
                // The columns cover numeric, timestamp and boolean values, beside text, so the
                // INSERTs must write each type in a form the import reads back the same.
                Run(pgSv, $"CREATE SCHEMA {schema}; CREATE TABLE {schema}.items (id integer PRIMARY KEY, name text, price numeric(8,2), seen timestamp, ok boolean);");
                // In SQL the first name holds double quotes, non-ASCII text, a doubled single
                // quote and one backslash. The E'' string in row 3 turns \n into a real line
                // break.
                Run(pgSv, $"INSERT INTO {schema}.items VALUES (1, 'Zoë \"Z\" Ünal, 東京 it''s a \\ back', 12.5, '2026-03-04 05:06:07', true), "
                    + $"(2, NULL, NULL, NULL, NULL), (3, E'line 1\\nline 2', 0.25, NULL, false);");
                string select = $"SELECT id, name, price, seen, ok FROM {schema}.items ORDER BY id;";
                // Each row becomes its five raw values joined by "|", with NULL shown as <null>,
                // so NULL and empty text compare as different.
                var before = Run(pgSv, select).Rows.Select(r => string.Join("|", Enumerable.Range(0, 5).Select(i => r.Raw(i) ?? "<null>"))).ToList();

                // The table was created after the session connected, so the data is reloaded
                // before the item is looked up in Tables.
                pgSv.ReloadData();
                string path = ExportSql(pgSv, pgSv.Tables.Single(t => t.Name == "items"), "items.sql");
                // The table is dropped so that only the exported file can bring it back.
                Run(pgSv, $"DROP TABLE {schema}.items;");
                Assert.All(ImportSql(pgSv, path), r => Assert.True(r.Status == 0, r.Message));

                var after = Run(pgSv, select).Rows.Select(r => string.Join("|", Enumerable.Range(0, 5).Select(i => r.Raw(i) ?? "<null>"))).ToList();
                Assert.Equal(3, after.Count);
                // The restored rows must match the originals value for value, NULLs included.
                Assert.Equal(before, after);
            }
            finally
            {
                // This runs even when an assertion fails, so the schema and connection are never
                // left behind.
                TestSessions.DropSchemaAndClose(pgSv, pg, schema);
            }
        }

        [Fact]
        public void TableExportsToExcelWorkbookWithTypedCells()
        {
            // ExportTableWindow's Excel export: PrepareExcel (shared strings), the rows through the
            // write queue (QueueExcelRows), FinishExport's Drain and Complete.
            var item = Table();
            string path = PathOf("items.xlsx");
            var (cols, rows, _) = FetchForExport(item);
            Assert.True(ExcelExportWriter.ValidateColumns(cols, out string error), error);
            // The third argument is the forceSharedStrings flag, set here; the result export below
            // passes false.
            using (var writer = new ExcelExportWriter(path, cols, true))
            using (var queue = new ExportWriteQueue(6))
            {
                writer.Start();
                // The test takes the producer's steps: it waits for room in the queue before each
                // enqueue, as the window does between batches.
                queue.WaitForCapacity();
                queue.Enqueue(() => writer.WriteRows(rows.ToList()));
                // Drain waits for the queued writes; Error is checked before Complete, so a failed
                // write is never finished into a workbook.
                queue.Drain();
                Assert.Null(queue.Error);
                writer.Complete();
            }

            using var zip = ZipFile.OpenRead(path);
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var shared = XDocument.Load(zip.GetEntry("xl/sharedStrings.xml").Open()).Descendants(ns + "si").Select(si => si.Value).ToList();
            var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml").Open());
            // Each cell is keyed by its reference. A cell with t="s" holds an index into the
            // shared strings, and any other holds its value in <v> directly.
            var cells = sheet.Descendants(ns + "c").ToDictionary(
                c => (string)c.Attribute("r"),
                c => (string)c.Attribute("t") == "s" ? shared[int.Parse(c.Element(ns + "v").Value)] : c.Element(ns + "v").Value);
            Assert.Equal("note", cells["D1"]);
            Assert.Equal("Zoë \"Z\" Ünal, 東京", cells["B2"]);
            // Row 2 is the first data row under the header. Price 12.5 has no t attribute, so it
            // is stored as a number, not as text.
            Assert.Equal("12.5", cells["C2"]);
            Assert.Null(sheet.Descendants(ns + "c").First(c => (string)c.Attribute("r") == "C2").Attribute("t"));
            Assert.Equal("line 1\nline 2", cells["D2"]);
            // Row 3 holds id 2, whose name and price are NULL; no cell is written for them.
            Assert.False(cells.ContainsKey("B3"));
            Assert.False(cells.ContainsKey("C3"));
            Assert.Equal("it's", cells["B4"]);
            var workbook = XDocument.Load(zip.GetEntry("xl/workbook.xml").Open());
            Assert.Single(workbook.Descendants(ns + "sheet"));
        }

        /// <summary>
        /// ImportCsvWindow.StreamReading and ImportRows: the CSV read with the chosen delimiter and
        /// quote (a NULL text is a null, other values lose the quote at their ends), the rows'
        /// INSERTs from DatabaseHelper.GetSQLQuery for the matched columns, each run as a command;
        /// the first failing statement stops the import and its message is reported.
        /// </summary>
        private List<QueryResultInterface> ImportCsv(SQLItem item, string path, bool header = true, string delimiter = ",", char quote = '"')
        {
            // CSV fields are matched to the table's columns by position, from this one-row probe;
            // the header's names play no part.
            var columns = service.ExecuteQuery(service.FetchRowQuery(item, 1)).Columns;
            using var stream = new StreamReader(path, Encoding.UTF8);
            using var csvReader = new CsvReader(stream, new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = header,
                Delimiter = delimiter,
                Quote = quote,
                BadDataFound = ctx => { }
            });
            // The header record is read and thrown away; values still go to columns in file order.
            if (csvReader.Configuration.HasHeaderRecord && csvReader.Read()) csvReader.ReadHeader();
            var rows = new List<List<string>>();
            while (csvReader.Read())
            {
                rows.Add(Enumerable.Range(0, columns.Count).Select(i =>
                {
                    var record = csvReader.Parser.Record;
                    // A short record gives null for its missing trailing columns; extra fields
                    // past the table's columns are ignored.
                    if (i >= record.Length) return null;
                    // NULL in any letter case becomes null. Any other value loses the quote
                    // characters at its ends, so with '"' the field it's is kept whole.
                    return record[i].ToUpper() == "NULL" ? null : record[i].Trim(quote);
                }).ToList());
            }
            var results = new List<QueryResultInterface>();
            foreach (var query in DatabaseHelper.GetSQLQuery(service, item, rows, columns, SQLOnDuplicate.ERROR))
            {
                var res = service.ExecuteQuery(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command));
                results.Add(res);
                // The first failed statement is recorded and ends the import; nothing after it
                // runs.
                if (res.Status != 0) break;
            }
            return results;
        }

        [Fact]
        public void CsvImportsIntoTheTable()
        {
            Run(service, "CREATE TABLE s2x_in (id INTEGER PRIMARY KEY, name TEXT, price REAL, note TEXT);");
            string path = PathOf("in.csv");
            // The file starts with a UTF-8 byte order mark, which StreamReader consumes, and its
            // first data row has a quoted field with a line break inside.
            File.WriteAllText(path, "id,name,price,note\n1,\"Zoë Ünal, 東京\",12.5,\"line 1\nline 2\"\n2,NULL,,plain\n3,it's,0.25,\n", new UTF8Encoding(true));

            Assert.All(ImportCsv(Table("s2x_in"), path), r => Assert.True(r.Status == 0, r.Message));

            var rows = Run(service, "SELECT id, name, price, note, typeof(price) FROM s2x_in ORDER BY id;").Rows;
            Assert.Equal(new[] { "1", "2", "3" }, rows.Select(r => r.Raw(0)));
            Assert.Equal(new[] { "Zoë Ünal, 東京", null, "it's" }, rows.Select(r => r.Raw(1)));
            // Row 2's empty price field is stored as NULL in the REAL column, while row 3's empty
            // note stays an empty text.
            Assert.Equal(new[] { "real", "null", "real" }, rows.Select(r => r.Raw(4)));
            Assert.Equal(new[] { "line 1\nline 2", "plain", "" }, rows.Select(r => r.Raw(3)));
        }

        [Fact]
        public void CsvImportCanMakeTheTableItFills()
        {
            // ImportCsvWindow with "create new table": CreateTable gives the new item one
            // structure row per imported CSV column (its header name, the type chosen above it),
            // runs GenerateInsertItemQueries, then the rows go in as into any table.
            string path = PathOf("s2x_made.csv");
            File.WriteAllText(path, "code,qty\nA-1,5\nB-2,\n");
            // The table name comes from the file name, s2x_made. WillInsert marks the item as a
            // new table for GenerateInsertItemQueries.
            var item = new SQLItem("", "main", Path.GetFileNameWithoutExtension(path), "table", database) { WillInsert = true };
            foreach (var (name, type) in new[] { ("code", "TEXT"), ("qty", "INTEGER") })
            {
                // Each structure row gets a column_name and a data_type field, filled with one CSV
                // column's header name and chosen type.
                var row = item.AddEmptyRow(RowType.Structure, new List<ColumnInterface>(), new List<string>(), false);
                row.Add("column_name", 0, 25, DataType.PG_text);
                row.Add("data_type", 1, 25, DataType.PG_text);
                row.Update(name, 0);
                row.Update(type, 1);
            }
            // The generated statements are joined and run as one query, which creates the table
            // before any row goes in.
            Run(service, string.Join("", DatabaseHelper.GenerateInsertItemQueries(item)));

            Assert.All(ImportCsv(item, path), r => Assert.True(r.Status == 0, r.Message));

            var rows = Run(service, "SELECT code, qty, typeof(qty) FROM s2x_made ORDER BY code;").Rows;
            // B-2's empty qty becomes NULL in the INTEGER column; A-1's 5 is stored as an integer,
            // not as text.
            Assert.Equal(new[] { "A-1|5|integer", "B-2||null" }, rows.Select(r => r.Raw(0) + "|" + r.Raw(1) + "|" + r.Raw(2)));
        }

        [Fact]
        public void JsonImportsIntoTheTable()
        {
            // ImportJsonWindow: the scan gives the columns (LoadJSONData), the import reads the
            // matched fields row by row (ReadRows), and GetSQLQuery's INSERTs run as data queries.
            Run(service, "CREATE TABLE s2x_json (id INTEGER PRIMARY KEY, name TEXT, price REAL, tags TEXT);");
            string path = PathOf("in.json");
            // The second object changes the key order, leaves out price and tags, and adds extra,
            // so the scan has to merge the keys of every object.
            File.WriteAllText(path, "[{\"id\": 1, \"name\": \"Zoë \\\"Z\\\" 東京\", \"price\": 12.5, \"tags\": {\"a\": [1, 2]}},\n {\"name\": null, \"id\": 2, \"extra\": true}]", Encoding.UTF8);

            var scan = JsonImportHelper.ScanPreview(path, Encoding.UTF8, 100, CancellationToken.None);
            // The columns come in first-seen order across all objects, so extra, seen only in the
            // second object, comes last.
            Assert.Equal(new[] { "id", "name", "price", "tags", "extra" }, scan.Columns);
            var item = Table("s2x_json");
            var columns = service.ExecuteQuery(service.FetchRowQuery(item, 1)).Columns;
            // For the table's columns id, name, price and tags this gives [0, 1, 2, 3]. A table
            // column missing from the file would give -1, and extra is never read.
            var sourceIndexMap = columns.Select(c => scan.Columns.IndexOf(c.Name)).ToList();
            var rows = JsonImportHelper.EnumerateImportRows(path, Encoding.UTF8, sourceIndexMap, scan.Columns, CancellationToken.None).Select(r => r.Values).ToList();
            foreach (var query in DatabaseHelper.GetSQLQuery(service, item, rows, columns, SQLOnDuplicate.ERROR))
            {
                var res = service.ExecuteQuery(new QueryParams(query, QueryType.Data));
                Assert.True(res.Status == 0, res.Message);
            }

            var table = Run(service, "SELECT id, name, price, tags FROM s2x_json ORDER BY id;").Rows;
            Assert.Equal(new[] { "1", "2" }, table.Select(r => r.Raw(0)));
            Assert.Equal(new[] { "Zoë \"Z\" 東京", null }, table.Select(r => r.Raw(1)));
            Assert.Equal(new[] { "12.5", null }, table.Select(r => r.Raw(2)));
            // The nested object is stored as compact JSON text; the missing price and tags of row
            // 2 become NULL.
            Assert.Equal(new[] { "{\"a\":[1,2]}", null }, table.Select(r => r.Raw(3)));
        }

        [Fact]
        public void CsvOptionsSetQuoteDelimiterLineBreakDecimalMarkAndNull()
        {
            // A saved single quote (doubled inside values), ";" and "\r\n", "," as the decimal
            // mark of number columns only, NULL written as NULL, line breaks turned into spaces.
            string path = ExportCsv(Table(), savedQuote: "'", delimiter: ";", newLine: "\r\n", decimalChar: ",", nullToEmpty: false, lineBreakToSpace: true);

            // Every value is quoted with ', numbers too, and NULL is written bare. 12.5 becomes
            // 12,5, the line break becomes a space, it's has its quote doubled, and nothing
            // follows the last row.
            Assert.Equal("'id';'name';'price';'note'\r\n"
                + "'1';'Zoë \"Z\" Ünal, 東京';'12,5';'line 1 line 2'\r\n"
                + "'2';NULL;NULL;'a,b'\r\n"
                + "'3';'it''s';'0,25';''", File.ReadAllText(path, Encoding.UTF8));
        }

        [Fact]
        public void SqlImportSplitsStatementsOnlyWhereTheyEndAndStopsAtTheFirstFailure()
        {
            // A gzip file (what the gzip SQL export writes) is told by its bytes, not its name.
            string path = PathOf("dump.sql");
            // The file is named .sql but holds gzip bytes, so the reader must tell it by its
            // content.
            using (var gzip = new GZipStream(File.Create(path), CompressionLevel.Optimal))
            using (var text = new StreamWriter(gzip, new UTF8Encoding(false)))
            {
                text.Write("-- a comment; with a semicolon\n"
                    + "INSERT INTO s2x_items VALUES (10, 'semi;colon', 1.5, '/* kept */');\n"
                    + "/* a block; comment */\n"
                    + "CREATE TRIGGER s2x_seen AFTER INSERT ON s2x_items BEGIN UPDATE s2x_items SET note = 'seen' WHERE id = NEW.id AND NEW.id = 11; END;\n"
                    + "INSERT INTO s2x_items VALUES (11, 'eleven', NULL, NULL);\n"
                    + "INSERT INTO s2x_items VALUES (11, 'again', NULL, NULL);\n"
                    + "INSERT INTO s2x_items VALUES (12, 'after', NULL, NULL)");
            }
            using (var reader = new SqlImportReader(path, Encoding.UTF8, CancellationToken.None)) Assert.True(reader.IsGzip);

            // On SQLite each statement is its own command. The fourth command, the second INSERT
            // of id 11, fails, the loop breaks before queuing id 12, and the final flush is
            // skipped.
            var results = ImportSql(service, path);

            Assert.Equal(new[] { 0, 0, 0, 1 }, results.Select(r => r.Status));
            // The failed result carries the database's own message for the duplicate key.
            Assert.Contains("UNIQUE constraint failed", results.Last().Message);
            var rows = Run(service, "SELECT id, name, note FROM s2x_items WHERE id >= 10 ORDER BY id;").Rows;
            // The semicolons in comments, in a string and in the trigger body split no statement.
            // The trigger fired for id 11 and set its note, and id 12 was never inserted.
            Assert.Equal(new[] { "10|semi;colon|/* kept */", "11|eleven|seen" }, rows.Select(r => r.Raw(0) + "|" + r.Raw(1) + "|" + r.Raw(2)));
        }

        [Fact]
        public void CsvRowsTheTableRefusesStopTheImportWithTheDatabasesMessage()
        {
            // A text in an integer column goes as a quoted string; the strict table refuses the
            // batch, and the failure is what the window reports, not a silently dropped row.
            Run(service, "CREATE TABLE s2x_strict (id INTEGER PRIMARY KEY, qty INTEGER NOT NULL) STRICT;");
            string path = PathOf("strict.csv");
            File.WriteAllText(path, "id,qty\n1,5\n2,many\n3,7\n");

            var results = ImportCsv(Table("s2x_strict"), path);

            // The three rows go in as one statement, so the refusal of "many" keeps out rows 1 and
            // 3 as well, and the count below is 0.
            var failed = Assert.Single(results);
            Assert.Equal(1, failed.Status);
            Assert.Contains("cannot store TEXT value in INTEGER column", failed.Message);
            Assert.Equal("0", Run(service, "SELECT count(*) FROM s2x_strict;").Rows.Single().Raw(0));
        }

        [Fact]
        public void JsonThatIsNotAListOfObjectsIsRefusedWithWhereItBroke()
        {
            string bad = PathOf("bad.json");
            File.WriteAllText(bad, "[{\"id\": 1}, {\"id\": 2, \"name\": }]");
            var broken = Assert.Throws<JsonImportException>(() => JsonImportHelper.ScanPreview(bad, Encoding.UTF8, 100, CancellationToken.None));
            // RowNumber counts objects from 1: the broken value is in the second object, under
            // name.
            Assert.Equal(2, broken.RowNumber);
            Assert.Equal("name", broken.ColumnName);
            Assert.Equal(bad, broken.FilePath);
            Assert.NotNull(broken.BytePositionInLine);

            string scalars = PathOf("scalars.json");
            File.WriteAllText(scalars, "[{\"id\": 1}, 2]");
            // EnumerateImportRows is read lazily, so ToList is what makes it reach the scalar 2
            // and throw.
            var shape = Assert.Throws<JsonImportException>(() => JsonImportHelper.EnumerateImportRows(scalars, Encoding.UTF8, new[] { 0 }, new[] { "id" }, CancellationToken.None).ToList());
            Assert.Equal("Json_root_must_be_object_or_array_of_objects", shape.OriginalMessage);
            Assert.Equal(2, shape.RowNumber);

            // A single object is one row.
            string one = PathOf("one.json");
            File.WriteAllText(one, "{\"id\": 7, \"ok\": false}");
            var scan = JsonImportHelper.ScanPreview(one, Encoding.UTF8, 100, CancellationToken.None);
            Assert.Equal(1, scan.RowCount);
            // A root that is one object gives one row; its values come back as text, with false as
            // "false".
            Assert.Equal(new[] { "7", "false" }, scan.PreviewRows.Single().Values);
        }

        [Fact]
        public void JsonScanCancelledWhileParsingEndsAsACancellation()
        {
            string path = PathOf("cancelled.json");
            File.WriteAllText(path, "[{\"id\": 1}, {\"id\": 2}]");
            using var cancel = new CancellationTokenSource();
            // Cancelled once the file has been read, so the parse of the read block meets it.
            var progress = new CancelWhenRead(cancel);
            // CancelWhenRead cancels the token once reported progress reaches 1.0, so the
            // cancellation shows up during the parse, not the read.
            Assert.Throws<OperationCanceledException>(() => JsonImportHelper.ScanPreview(path, Encoding.UTF8, 100, cancel.Token, progress));
        }

        /// <summary>
        /// Turns the progress report into the cancellation trigger, so the test can cancel at a
        /// known point of the scan.
        /// </summary>
        private sealed class CancelWhenRead(CancellationTokenSource cancel) : IProgress<double>
        {
            public void Report(double value)
            {
                if (value >= 1.0) cancel.Cancel();
            }
        }

        [Fact]
        public void WriteQueueStopsAtTheFirstFailedWriteAndDropsWritesOnCancel()
        {
            var written = new List<int>();
            var failure = new IOException("disk full");
            using (var queue = new ExportWriteQueue(6))
            {
                // With room for 6, all three writes are queued before any is waited for; they run
                // in order on the queue.
                queue.Enqueue(() => written.Add(1));
                queue.Enqueue(() => throw failure);
                queue.Enqueue(() => written.Add(3));
                queue.Drain();
                // After a failure, Error holds the very exception thrown, and the write queued
                // after it never runs.
                Assert.Same(failure, queue.Error);
                // The producer learns of it when it next waits for room, and stops fetching.
                Assert.Same(failure, Assert.Throws<IOException>(() => queue.WaitForCapacity()));
                // A write queued after the failure is dropped too, so written ends as [1].
                queue.Enqueue(() => written.Add(4));
            }
            Assert.Equal(new[] { 1 }, written);

            using var started = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            var cancelled = new List<int>();
            using (var queue = new ExportWriteQueue(1))
            {
                // The first write signals that it has started, then blocks until release is set,
                // so Cancel below comes while it is running.
                queue.Enqueue(() => { started.Set(); release.Wait(); cancelled.Add(1); });
                // The five-second bound keeps a broken queue from hanging the test.
                Assert.True(started.Wait(5000));
                queue.Enqueue(() => cancelled.Add(2));
                // Cancel comes after the second write is queued but before the first finishes; the
                // running write completes and the queued one is dropped.
                queue.Cancel();
                release.Set();
            }
            Assert.Equal(new[] { 1 }, cancelled);
        }

        [Fact]
        public void ExcelResultExportWritesInlineTextAndAnAbortedWorkbookIsRemoved()
        {
            // ExportResultWindow's writer keeps text inline; a text in a number column stays text
            // and characters XML cannot carry are dropped.
            Run(service, "INSERT INTO s2x_items VALUES (4, 'bell' || char(7) || 'end', 'n/a', NULL);");
            var result = Run(service, "SELECT name, price FROM s2x_items WHERE id = 4;");
            string path = PathOf("result.xlsx");
            // With shared strings off, every text is written inline in its cell and no
            // sharedStrings part is made.
            using (var writer = new ExcelExportWriter(path, result.Columns, forceSharedStrings: false))
            {
                writer.Start();
                writer.WriteRows(result.Rows);
                writer.Complete();
            }
            using (var zip = ZipFile.OpenRead(path))
            {
                Assert.Null(zip.GetEntry("xl/sharedStrings.xml"));
                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                // Only the row-2 cells are taken, which are the data row under the header.
                var cells = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml").Open()).Descendants(ns + "c").Where(c => ((string)c.Attribute("r")).EndsWith("2")).ToList();
                Assert.All(cells, c => Assert.Equal("inlineStr", (string)c.Attribute("t")));
                // The bell character is dropped from the name, and 'n/a' stays text even though
                // its column is numeric.
                Assert.Equal(new[] { "bellend", "n/a" }, cells.Select(c => c.Value));
            }

            string aborted = PathOf("aborted.xlsx");
            using (var writer = new ExcelExportWriter(aborted, result.Columns, true))
            {
                writer.Start();
                writer.WriteRows(result.Rows);
                // Abort is called instead of Complete; the assertion below shows the partly
                // written file is gone.
                writer.Abort();
            }
            Assert.False(File.Exists(aborted));
        }

        [Fact]
        public void FileNamePatternsNameTheExportAndTheNameIsMadeSafeAndUnique()
        {
            // The table name holds ':' and '?', characters not allowed in Windows file names, to
            // show that Resolve keeps them and BuildUniquePath replaces them.
            var context = ExportFileNameContext.ForTable(service, "s2x:items?", "main");
            context.Connection = new Connection { Name = "Local" };
            context.DatabaseName = "shop";
            // The patterns the name control seeds and the backup schedules store.
            Assert.Equal("s2x:items?-main", ExportFileNameService.Resolve(new[] { "table name", "-", "schema name" }, context));
            Assert.StartsWith("Local_shop_" + DateTime.Now.Year + "-", ExportFileNameService.Resolve(BackupSchedule.DefaultNamePattern, context));
            // An empty pattern falls back to the table name alone.
            Assert.Equal("s2x:items?", ExportFileNameService.Resolve(new string[0], context));

            var used = new HashSet<string>();
            // ':' and '?' become '_' and the trailing ". " is dropped, so "s2x:items?. " gives
            // s2x_items_.csv.
            string first = ExportFileNameService.BuildUniquePath(dir, "s2x:items?. ", "csv", used);
            Assert.Equal(PathOf("s2x_items_.csv"), first);
            // The name is already in used, so the next free suffix (1) is added.
            Assert.Equal(PathOf("s2x_items_ (1).csv"), ExportFileNameService.BuildUniquePath(dir, "s2x:items?", "csv", used));
            File.WriteAllText(PathOf("s2x_items_ (2).csv"), "");
            // (2) exists on disk, so it is skipped as well: both the used set and the folder are
            // checked.
            Assert.Equal(PathOf("s2x_items_ (3).csv"), ExportFileNameService.BuildUniquePath(dir, "s2x:items?", "csv", used));
        }
    }
}
