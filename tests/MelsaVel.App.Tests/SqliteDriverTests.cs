/*
 * Before any test runs, a module initializer sends the native library names that the app assembly
 * and the credential library import to Linux libraries, so the SQLite driver's native calls can
 * load here. SqliteDriverTests then creates the driver by reflection, connects it to a fresh
 * temporary database file and runs SQL through the connection the driver hands out. Each test
 * instance owns its file, and Dispose closes the driver before deleting it. The tests check column
 * names, row text, blobs shown as hex, error status and messages, compact rows in batches, and
 * paged selects.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Runs before any app static is touched: the app's data folder goes to a temp folder, the
    /// drivers' Windows import names are mapped to Debian's libraries, and the Windows system calls
    /// the app and the credential stand-in make to the test shims.
    /// </summary>
    internal static class SqliteDriverTestsSetup
    {
        /// <summary>
        /// A module initializer runs as the test assembly loads, ahead of any test.
        /// SetDllImportResolver can be set only once per assembly, so this is the single place for
        /// it. Returning IntPtr.Zero leaves any other name to the runtime's default lookup.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            // The data folder is pointed at a temp folder by ConnectionStoreTestsHome.
            NativeLibrary.SetDllImportResolver(typeof(DatabaseService).Assembly, (name, assembly, path) => name switch
            {
                @"arm64\sqlite3.dll" => NativeLibrary.Load("libsqlite3.so.0"),
                @"arm64\libpq.dll" => NativeLibrary.Load("libpq.so.5"),
                @"arm64\libmariadb.dll" => NativeLibrary.Load("libmariadb.so.3"),
                @"arm64\mongoc-1.0.dll" => NativeLibrary.Load("libmongoc-1.0.so.0"),
                @"arm64\bson-1.0.dll" => NativeLibrary.Load("libbson-1.0.so.0"),
                "kernel32.dll" => NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "kernel32_for_linux.so")),
                _ => IntPtr.Zero,
            });
            // Resolvers are kept per assembly, so the credential library needs its own, which maps
            // only advapi32.dll.
            NativeLibrary.SetDllImportResolver(typeof(CredentialManagement.Credential).Assembly, (name, assembly, path) =>
                name == "advapi32.dll" ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "advapi32_for_linux.so")) : IntPtr.Zero);
        }
    }

    /// <summary>
    /// The SQLite driver as DatabaseService.InitDatabase creates it (new SLDatabase, then Connect
    /// and the available connection's Execute). DatabaseService.Connect itself is not run: it asks
    /// for secrets, starts script gates and reloads through WPF windows and alerts.
    /// </summary>
    public class SqliteDriverTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, and the Guid gives each one its own database
        /// file, so no test sees another test's tables.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "melsavel-sl-" + Guid.NewGuid().ToString("N") + ".db");
        /// <summary>
        /// Passing true lets Activator use a non-public constructor.
        /// </summary>
        private readonly DatabaseInterface database =
            (DatabaseInterface)Activator.CreateInstance(typeof(DatabaseService).Assembly.GetType("MelsaVel.Source.Drivers.SQLite.SLDatabase"), true);

        private ConnectionInterface Open()
        {
            var p = TestSessions.SqliteParams(file);
            // The driver's last error becomes the assertion message, so a failed connect shows its
            // cause.
            Assert.True(database.Connect(p), database.LastError());
            return database.AvailableConnection();
        }

        public void Dispose()
        {
            // The driver's connection is closed before its file is removed.
            database.Close();
            File.Delete(file);
        }

        [Fact]
        public void CreateInsertSelectReturnsColumnsAndRows()
        {
            var c = Open();
            // A Status of 0 means success; the failing cases below report 1.
            Assert.Equal(0, c.Execute(new QueryParams("CREATE TABLE people (id INTEGER PRIMARY KEY, name TEXT);")).Status);
            Assert.Equal(0, c.Execute(new QueryParams("INSERT INTO people (id, name) VALUES (1, 'Ann'), (2, 'Zoë');")).Status);

            var result = c.Execute(new QueryParams("SELECT id, name FROM people ORDER BY id;"));

            Assert.Equal(0, result.Status);
            Assert.Equal(new[] { "id", "name" }, result.Columns.Select(col => col.Name));
            // Integer cells come back from Raw as text, so the ids are compared as strings.
            Assert.Equal(new[] { "1", "2" }, result.Rows.Select(r => r.Raw("id")));
            Assert.Equal(new[] { "Ann", "Zoë" }, result.Rows.Select(r => r.Raw("name")));
        }

        [Fact]
        public void BlobCellsComeAsHexAndNullCellsAsNull()
        {
            var c = Open();
            var result = c.Execute(new QueryParams("SELECT x'0AFF' AS b, NULL AS n;"));

            var row = result.Rows.Single();
            // IsHex takes a column index, while Raw and Binary take the column name.
            Assert.True(row.IsHex(0));
            Assert.Equal("0AFF", row.Raw("b"));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, row.Binary("b"));
            Assert.Null(row.Raw("n"));
        }

        [Fact]
        public void BadSqlAndFailedStepsAreReportedAsErrors()
        {
            var c = Open();
            // Prepare fails.
            var bad = c.Execute(new QueryParams("SELEC 1;"));
            Assert.Equal(1, bad.Status);
            Assert.Contains("syntax error", bad.Message);

            // Prepare succeeds, the step fails: the error comes from finalize.
            c.Execute(new QueryParams("CREATE TABLE t (id INTEGER PRIMARY KEY);"));
            c.Execute(new QueryParams("INSERT INTO t VALUES (1);"));
            // The second insert reuses id 1, so the primary key rejects it.
            var dup = c.Execute(new QueryParams("INSERT INTO t VALUES (1);"));
            Assert.Equal(1, dup.Status);
            Assert.Contains("UNIQUE constraint failed", dup.Message);
        }

        [Fact]
        public void CompactRowsArriveInBatchesAfterTheColumns()
        {
            var c = Open();
            c.Execute(new QueryParams("CREATE TABLE n (v INTEGER);"));
            // The recursive query fills the table with the numbers 1 to 5000.
            c.Execute(new QueryParams("WITH RECURSIVE s(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM s WHERE x < 5000) INSERT INTO n SELECT x FROM s;"));

            var batches = new System.Collections.Generic.List<(bool last, int rows, string first)>();
            c.Execute(new QueryParams("SELECT v FROM n ORDER BY v;") { UseCompactRows = true },
                (last, res) => batches.Add((last, res.Rows.Count, res.Rows.FirstOrDefault()?.Raw("v"))));

            // The columns arrive first in an empty batch. Next come 4096 rows starting at 1, then
            // the other 5000 − 4096 = 904 rows starting at 4097. A final empty batch is the only
            // one marked last.
            Assert.Equal(new[] { (false, 0, (string)null), (false, 4096, "1"), (false, 904, "4097"), (true, 0, (string)null) }, batches);
        }

        [Fact]
        public void ARowPageWithAnOffsetAndNoLimitReadsTheRest()
        {
            var c = Open();
            c.Execute(new QueryParams("CREATE TABLE t (id INTEGER PRIMARY KEY);"));
            c.Execute(new QueryParams("INSERT INTO t VALUES (1), (2), (3);"));

            // With three rows and an offset of one, only rows 2 and 3 come back; the -1 stands for
            // no limit.
            var result = c.Execute(database.SelectQuery(new SQLItem("", "main", "t", "table", database), null, 1, -1, "id", "", false, 0));

            Assert.Equal(0, result.Status);
            Assert.Equal(new[] { "2", "3" }, result.Rows.Select(r => r.Raw("id")));
        }
    }
}
