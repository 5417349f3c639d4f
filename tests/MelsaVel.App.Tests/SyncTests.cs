/*
 * Exercises internal classes of the sync feature by loading them from the MelsaVel assembly and
 * driving them through reflection. The helpers below resolve types by short name in the Sync
 * namespace, call methods whatever their visibility, read and set properties, and build small
 * value objects such as object names, versions and engine values. Three areas are covered: a gzip
 * deflater and inflater round trip over arbitrary cut points, the dump file reader's facts for a
 * MariaDB and a PostgreSQL text dump, and the command lines and secret files the command builder
 * produces. Because every member is named as a string, a renamed or reshaped member fails only
 * when the test runs, not when it compiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The sync feature's pure rules, through its own classes (internal, so reached by
    /// reflection): the gzip pieces sent to a remote host, how a dump file is identified, and
    /// the dump/restore command lines. No server and no tool is run.
    /// </summary>
    public class SyncTests
    {
        /// <summary>
        /// Loaded by simple name, so the MelsaVel assembly must be resolvable from the test's
        /// output at run time.
        /// </summary>
        private static readonly Assembly App = Assembly.Load("MelsaVel");
        /// <summary>
        /// Covers static and instance, public and non-public members, so internal types and private
        /// setters are reachable; with these flags GetMethod throws AmbiguousMatchException if a
        /// method name has more than one overload.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// throwOnError is true, so a missing type throws TypeLoadException here instead of giving
        /// null; nested types are named with '+', as in SyncEndpoint+Tcp below.
        /// </summary>
        private static Type Sync(string name) => App.GetType("MelsaVel.Source.Service.Sync." + name, true);

        private static object Call(object target, string method, params object[] args)
        {
            // A Type passed as target means a static call, for example
            // Call(Sync("SyncCommandBuilder"), "Dump", ...); anything else is an instance call on
            // that object.
            var type = target as Type ?? target.GetType();
            try
            {
                // A misspelled name makes GetMethod return null, which surfaces as a
                // NullReferenceException rather than a clear missing-member message.
                return type.GetMethod(method, Any).Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException error)
            {
                // Unwraps reflection's wrapper so asserts and test output show the app's own
                // exception type and message; rethrowing the inner object this way restarts its
                // stack trace here.
                throw error.InnerException;
            }
        }

        /// <summary>
        /// Looks the property up on the runtime type, so it works for any of the internal result
        /// objects; a missing property ends in a NullReferenceException.
        /// </summary>
        private static object Get(object target, string property) => target.GetType().GetProperty(property, Any).GetValue(target);

        private static object Make(string type, params (string Name, object Value)[] values)
        {
            // The true argument allows a non-public parameterless constructor.
            var made = Activator.CreateInstance(Sync(type), true);
            // Properties are set after construction, so the type's setters, private ones included,
            // must accept each value's runtime type, such as the List built by ToolObjects.
            foreach (var (name, value) in values) made.GetType().GetProperty(name, Any).SetValue(made, value);
            return made;
        }

        /// <summary>
        /// Uses the two-argument constructor in the order schema, then name.
        /// </summary>
        private static object Name(string schema, string name) => Activator.CreateInstance(Sync("SyncObjectName"), schema, name);

        /// <summary>
        /// Joins each item's Schema and Name with a dot, so an empty schema gives a leading dot, as
        /// in ".customers" for MariaDB.
        /// </summary>
        private static string[] Names(object list) =>
            ((IEnumerable)list).Cast<object>().Select(item => Get(item, "Schema") + "." + Get(item, "Name")).ToArray();

        /// <summary>
        /// The asserts compare these with the value read back through Equal, so SyncVersion's own
        /// equality decides the match.
        /// </summary>
        private static object Version(int major, int minor) => Activator.CreateInstance(Sync("SyncVersion"), major, minor);

        /// <summary>
        /// Enum.Parse is case-sensitive here; the boxed value compares equal to the engine property
        /// read by Get.
        /// </summary>
        private static object Engine(string name) => Enum.Parse(Sync("SyncEngine"), name);

        [Fact]
        public void GzipSentInPiecesInflatesBackWhole()
        {
            // 5000 similar lines give roughly 200 KB, about 25 blocks of 8192 bytes, repetitive
            // enough that the compressed total must come out smaller.
            var text = new StringBuilder();
            for (var row = 0; row < 5000; row++) text.Append("INSERT INTO `t` VALUES (").Append(row).Append(",'row ").Append(row * 7).Append("');\n");
            var original = Encoding.UTF8.GetBytes(text.ToString());

            // The sender compresses the file block by block, the last block ending the stream.
            var deflater = Activator.CreateInstance(Sync("SyncGzipDeflater"), true);
            var sent = new List<byte[]>();
            const int Block = 8192;
            for (var offset = 0; offset < original.Length; offset += Block)
            {
                var count = Math.Min(Block, original.Length - offset);
                // The count is passed beside the array, and the last flag is true only when offset
                // + count reaches the end, for example the final partial block.
                var piece = (byte[])Call(deflater, "Take", original.Skip(offset).Take(count).ToArray(), count, offset + count >= original.Length);
                Assert.NotNull(piece);
                // A block may yield an empty piece when the deflater holds its output back; only
                // non-empty pieces are kept, but a null piece fails the test.
                if (piece.Length > 0) sent.Add(piece);
            }
            // Concatenating the pieces in order must form one complete gzip stream.
            var compressed = sent.SelectMany(piece => piece).ToArray();
            Assert.True(compressed.Length < original.Length);

            // The receiver gets the compressed bytes cut anywhere (here every 100 bytes).
            var inflater = Activator.CreateInstance(Sync("SyncGzipInflater"), true);
            var received = new MemoryStream();
            // Returning true from the writer lets the inflater go on; received collects everything
            // it writes.
            Func<byte[], int, bool> write = (buffer, count) => { received.Write(buffer, 0, count); return true; };
            // 100-byte cuts split the gzip header and the compressed blocks across calls, so the
            // inflater has to carry state between Take calls.
            for (var offset = 0; offset < compressed.Length; offset += 100)
                Assert.True((bool)Call(inflater, "Take", compressed.Skip(offset).Take(100).ToArray(), write));
            // Finish must succeed only after the whole stream has arrived, and the inflated bytes
            // must equal the original exactly.
            Assert.True((bool)Call(inflater, "Finish"));
            Assert.Equal(original, received.ToArray());

            // Bytes that are not gzip fail the transfer with a reason instead of writing garbage.
            var broken = Activator.CreateInstance(Sync("SyncGzipInflater"), true);
            // Take returns false on non-gzip input, sets Failure, and Finish stays false
            // afterwards, so nothing reports success.
            Assert.False((bool)Call(broken, "Take", Encoding.ASCII.GetBytes("this is not gzip data at all"), write));
            Assert.NotNull(Get(broken, "Failure"));
            Assert.False((bool)Call(broken, "Finish"));
        }

        private static object ReadDump(string text)
        {
            // A unique name per call keeps parallel or repeated reads apart; the file is written
            // as UTF-8 without a byte order mark so the dump's first line is also the file's first
            // bytes.
            var path = Path.Combine(Path.GetTempPath(), "melsavel-sync-" + Guid.NewGuid().ToString("N") + ".sql");
            File.WriteAllText(path, text, new UTF8Encoding(false));
            try
            {
                var reader = Activator.CreateInstance(Sync("SyncDumpFileReader"), true);
                // Read returns a Task whose result type is internal, so the result is fetched
                // through the Result property by reflection.
                var task = (Task)Call(reader, "Read", path, true);
                // Wait rethrows a reader failure wrapped in AggregateException.
                task.Wait();
                return task.GetType().GetProperty("Result").GetValue(task);
            }
            finally
            {
                // The temp file is removed even when reading or waiting throws.
                File.Delete(path);
            }
        }

        // As mariadb-dump 11.4 writes it, with a view (and the stand-in table it writes first).
        private const string MariaDBDump =
            "/*M!999999\\- enable the sandbox mode */ \n" +
            "-- MariaDB dump 10.19-11.4.2-MariaDB, for debian-linux-gnu (x86_64)\n" +
            "--\n" +
            "-- Host: 127.0.0.1    Database: shop\n" +
            "-- ------------------------------------------------------\n" +
            "-- Server version\t11.4.2-MariaDB-ubu2404\n" +
            "\n" +
            "/*!40101 SET @OLD_CHARACTER_SET_CLIENT=@@CHARACTER_SET_CLIENT */;\n" +
            "/*!40101 SET NAMES utf8mb4 */;\n" +
            "\n" +
            "--\n-- Table structure for table `customers`\n--\n\n" +
            "DROP TABLE IF EXISTS `customers`;\n" +
            "CREATE TABLE `customers` (\n" +
            "  `id` int(11) NOT NULL,\n" +
            "  PRIMARY KEY (`id`)\n" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;\n" +
            "\n" +
            "--\n-- Table structure for table `order items`\n--\n\n" +
            "DROP TABLE IF EXISTS `order items`;\n" +
            "CREATE TABLE `order items` (\n" +
            "  `id` int(11) NOT NULL,\n" +
            "  `customer_id` int(11) DEFAULT NULL,\n" +
            "  PRIMARY KEY (`id`),\n" +
            "  KEY `fk_customer` (`customer_id`),\n" +
            "  CONSTRAINT `fk_customer` FOREIGN KEY (`customer_id`) REFERENCES `customers` (`id`)\n" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;\n" +
            "\n" +
            "LOCK TABLES `order items` WRITE;\n" +
            "/*!40000 ALTER TABLE `order items` DISABLE KEYS */;\n" +
            "INSERT INTO `order items` VALUES (1,1),(2,1);\n" +
            "/*!40000 ALTER TABLE `order items` ENABLE KEYS */;\n" +
            "UNLOCK TABLES;\n" +
            "\n" +
            "--\n-- Temporary table structure for view `big orders`\n--\n\n" +
            "/*!50001 CREATE TABLE `big orders` (\n" +
            "  `id` tinyint NOT NULL\n" +
            ") ENGINE=MyISAM */;\n" +
            "\n" +
            "--\n-- Final view structure for view `big orders`\n--\n\n" +
            "/*!50001 DROP TABLE IF EXISTS `big orders`*/;\n" +
            "/*!50001 CREATE ALGORITHM=UNDEFINED */\n" +
            "/*!50013 DEFINER=`root`@`localhost` SQL SECURITY DEFINER */\n" +
            "/*!50001 VIEW `big orders` AS select `order items`.`id` AS `id` from `order items` */;\n" +
            "\n" +
            "/*!40101 SET CHARACTER_SET_CLIENT=@OLD_CHARACTER_SET_CLIENT */;\n";

        /// <summary>
        /// Kept apart from the body so the same dump can be read with and without its closing line.
        /// </summary>
        private const string MariaDBDumpEnd = "\n-- Dump completed on 2026-12-13 16:40:00\n";

        [Fact]
        public void MariaDBDumpIsIdentifiedWithItsTablesAndWhetherItFinished()
        {
            var facts = ReadDump(MariaDBDump + MariaDBDumpEnd);

            // Format is an object of its own; its Kind is compared by enum name.
            Assert.Equal("SqlText", Get(Get(facts, "Format"), "Kind").ToString());
            Assert.Equal(Engine("MariaDB"), Get(facts, "Engine"));
            Assert.True((bool)Get(facts, "StartsWithSandboxLine"));
            Assert.Equal(Version(11, 4), Get(facts, "ServerVersion"));
            // The view's stand-in table is not a table; the view is.
            Assert.Equal(new[] { ".customers", ".order items" }, Names(Get(facts, "Tables")));
            Assert.Equal(new[] { ".big orders" }, Names(Get(facts, "Views")));
            Assert.Equal(new[] { "`root`@`localhost`" }, ((IEnumerable<string>)Get(facts, "Definers")).ToArray());
            // Single also proves exactly one foreign key was found in the dump.
            var key = ((IEnumerable)Get(facts, "ForeignKeys")).Cast<object>().Single();
            Assert.Equal("order items", Get(key, "Table"));
            Assert.Equal("fk_customer", Get(key, "Name"));
            Assert.Equal(new[] { "customer_id" }, ((IEnumerable<string>)Get(key, "Columns")).ToArray());
            Assert.Equal("customers", Get(key, "ReferencedTable"));
            Assert.True((bool)Get(facts, "IsComplete"));

            // Without mariadb-dump's closing line the dump was cut short.
            Assert.False((bool)Get(ReadDump(MariaDBDump), "IsComplete"));
        }

        // As pg_dump 16 writes a plain dump.
        private const string PostgreSQLDump =
            "--\n" +
            "-- PostgreSQL database dump\n" +
            "--\n" +
            "\n" +
            "-- Dumped from database version 16.4 (Debian 16.4-1.pgdg120+1)\n" +
            "-- Dumped by pg_dump version 16.4 (Debian 16.4-1.pgdg120+1)\n" +
            "\n" +
            "SET statement_timeout = 0;\n" +
            "SET client_encoding = 'UTF8';\n" +
            "SET standard_conforming_strings = on;\n" +
            "SELECT pg_catalog.set_config('search_path', '', false);\n" +
            "\n" +
            "--\n-- Name: sales; Type: SCHEMA; Schema: -; Owner: postgres\n--\n\n" +
            "CREATE SCHEMA sales;\n" +
            "\n" +
            "CREATE TABLE public.customers (\n" +
            "    id integer NOT NULL,\n" +
            "    name text\n" +
            ");\n" +
            "\n" +
            "CREATE SEQUENCE public.customers_id_seq\n" +
            "    AS integer\n" +
            "    START WITH 1\n" +
            "    INCREMENT BY 1\n" +
            "    NO MINVALUE\n" +
            "    NO MAXVALUE\n" +
            "    CACHE 1;\n" +
            "\n" +
            "CREATE TABLE sales.\"Order Lines\" (\n" +
            "    id integer NOT NULL,\n" +
            "    note text\n" +
            ");\n" +
            "\n" +
            "CREATE VIEW public.big_orders AS\n" +
            " SELECT id\n" +
            "   FROM sales.\"Order Lines\";\n" +
            "\n" +
            "COPY public.customers (name, id) FROM stdin;\n" +
            "CREATE TABLE not_a_table (\t1\n" +
            "\\.\n" +
            "\n" +
            "ALTER TABLE ONLY sales.\"Order Lines\"\n" +
            "    ADD CONSTRAINT \"Order Lines_pkey\" PRIMARY KEY (id);\n";

        /// <summary>
        /// Kept separate for the same reason as the MariaDB closing line: without it the dump must
        /// read as incomplete.
        /// </summary>
        private const string PostgreSQLDumpEnd = "\n\n--\n-- PostgreSQL database dump complete\n--\n\n";

        [Fact]
        public void PostgreSQLPlainDumpIsIdentifiedWithItsTablesAndWhetherItFinished()
        {
            var facts = ReadDump(PostgreSQLDump + PostgreSQLDumpEnd);

            Assert.Equal("PostgreSQLText", Get(Get(facts, "Format"), "Kind").ToString());
            Assert.Equal(Engine("PostgreSQL"), Get(facts, "Engine"));
            Assert.Equal(Version(16, 4), Get(facts, "ServerVersion"));
            Assert.Equal(Version(16, 4), Get(facts, "DumpedBy"));
            Assert.Equal("UTF8", Get(facts, "Encoding"));
            // A schema has no schema of its own, so its name reads ".sales".
            Assert.Equal(new[] { ".sales" }, Names(Get(facts, "Schemas")));
            // A row of COPY data that looks like a statement is data.
            Assert.Equal(new[] { "public.customers", "sales.Order Lines" }, Names(Get(facts, "Tables")));
            Assert.Equal(new[] { "public.big_orders" }, Names(Get(facts, "Views")));
            Assert.Equal(new[] { "public.customers_id_seq" }, Names(Get(facts, "Sequences")));
            // Tables the dump creates are not "only written into".
            Assert.Empty(Names(Get(facts, "WrittenTables")));
            Assert.True((bool)Get(facts, "IsComplete"));

            Assert.False((bool)Get(ReadDump(PostgreSQLDump), "IsComplete"));
        }

        private static IList ToolObjects(string flag, object name)
        {
            // The list is built at run time as List<SyncToolObject>, since the internal element
            // type cannot be named in this assembly, so the Objects setter accepts it.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Sync("SyncToolObject")));
            list.Add(Activator.CreateInstance(Sync("SyncToolObject"), flag, name));
            return list;
        }

        [Fact]
        public void DumpAndRestoreCommandsKeepThePasswordInAPrivateFileAndQuoteNames()
        {
            var folder = Path.Combine(Path.GetTempPath(), "melsavel-sync-work");
            var pc = Enum.Parse(Sync("SyncToolPlace"), "PC");
            // Nested type, reached through '+', taking host and port as strings.
            var endpoint = Activator.CreateInstance(Sync("SyncEndpoint+Tcp"), "127.0.0.1", "5432");

            // PostgreSQL dump of one table whose schema and name need quoting.
            const string PgPassword = "pa:ss\\word";
            var pgTool = Make("SyncToolSpec", ("Tool", "pg_16"), ("Engine", Engine("PostgreSQL")), ("Database", "shop db"),
                ("Objects", ToolObjects("--table", Name("sales", "Order \"Lines\""))));
            var pgCredentials = Make("SyncCredentials", ("User", "app@user"), ("Password", PgPassword));
            // Arguments are matched by position only, so reordering Dump's parameters would make
            // this call throw or pass values into the wrong slots.
            var dump = Call(Sync("SyncCommandBuilder"), "Dump", pgTool, endpoint, pgCredentials, "out.dump", folder, null, pc, null);
            var arguments = ((IEnumerable<string>)Get(dump, "Arguments")).ToList();
            Assert.Equal("dump_pg_16.exe", Get(dump, "Executable"));
            // Each part is quoted on its own with inner double quotes doubled: Order "Lines"
            // becomes "Order ""Lines""".
            Assert.Contains("--table=\"sales\".\"Order \"\"Lines\"\"\"", arguments);
            // The connection URI percent-encodes '@' in the user as %40 and the space in the
            // database name as %20.
            Assert.Contains("--dbname=postgresql://app%40user@127.0.0.1:5432/shop%20db?sslmode=prefer", arguments);
            // Neither the raw nor the URL-encoded form of the password may appear anywhere on the
            // command line.
            Assert.DoesNotContain(arguments, argument => argument.Contains("ss\\word") || argument.Contains("ss%5Cword"));
            // The password goes into a pgpass file of the work folder, ':' and '\' escaped.
            var secret = ((IEnumerable)Get(dump, "SecretFiles")).Cast<object>().Single();
            Assert.Equal(Path.Combine(folder, "pgpass"), Get(secret, "Path"));
            // One pgpass line with wildcards for host, port, database and user; ':' becomes '\:'
            // and '\' becomes '\\', so pa:ss\word is written as pa\:ss\\word.
            Assert.Equal("*:*:*:*:pa\\:ss\\\\word\n", Get(secret, "Contents"));
            var environment = (IReadOnlyDictionary<string, string>)Get(dump, "Environment");
            // The variable holds the bare file name, not the full path checked above.
            Assert.Equal("pgpass", environment["PGPASSFILE"]);
            Assert.False(environment.ContainsKey("PGPASSWORD"));

            // MySQL restore: the login goes into an option file with quoted values.
            var myTool = Make("SyncToolSpec", ("Tool", "ms_8.0"), ("Engine", Engine("MySQL")), ("Database", "shop db"));
            var myCredentials = Make("SyncCredentials", ("User", "root"), ("Password", "p\"w\\d"));
            var restore = Call(Sync("SyncCommandBuilder"), "Restore", myTool, endpoint, myCredentials, "in.sql", null, folder, null, pc, null);
            var myArguments = ((IEnumerable<string>)Get(restore, "Arguments")).ToList();
            var optionFile = Path.Combine(folder, "my.cnf");
            // MySQL clients accept --defaults-file only as the first option, which is why its
            // position is checked.
            Assert.Equal("--defaults-file=" + optionFile, myArguments[0]);
            Assert.DoesNotContain(myArguments, argument => argument.Contains("p\"w"));
            // The database name is one argument of its own, as it is.
            Assert.Equal("shop db", myArguments[^1]);
            // The dump is fed through standard input from this file rather than named as an
            // argument.
            Assert.Equal("in.sql", Get(restore, "StdinFile"));
            var option = ((IEnumerable)Get(restore, "SecretFiles")).Cast<object>().Single();
            Assert.Equal(optionFile, Get(option, "Path"));
            // Values are double-quoted with '"' and '\' backslash-escaped, so p"w\d is written as
            // "p\"w\\d".
            Assert.Equal("[client]\nuser=\"root\"\npassword=\"p\\\"w\\\\d\"\n", Get(option, "Contents"));
        }
    }
}
