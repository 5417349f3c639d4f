/*
 * Drives user-account management against the live MariaDB/MySQL and PostgreSQL test servers
 * through the same service and driver calls the management windows make, then checks both the
 * exact statement lists and what the server does afterward by signing in as the new accounts. Each
 * class builds users as the window would (a placeholder Value with the real name in EditedValue),
 * turns them into statements with the driver's UpdateUserQuery, and sends them as one
 * newline-joined request. Reads go back through the parse methods to confirm round trips. Every
 * created account, role and database is recorded as it is made so that Dispose can drop it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Tools > User Management for MariaDB/MySQL against the test MariaDB server (127.0.0.1:33061).
    /// UserManagementMySQL is a WPF window and cannot be created: each test makes the calls it makes
    /// on its DatabaseService — LoadData (SHOW PRIVILEGES, SHOW DATABASES, mysql.user parsed with
    /// ParseMSData(row, true)), LoadUser on selection (mysql.user and mysql.db by AddSingleQuote'd
    /// user and host, ParseMSData(row, false), ParseMSPrivileges), CreateNewUser ("new_user"@"localhost",
    /// WillCreate, IsLoaded) and the text boxes copied into the EditedValues, Grant/Revoke writing the
    /// granted names into DbEdited, GetQueries (database.UpdateUserQuery for each loaded user, then
    /// FLUSH PRIVILEGES) and ApplyChanges (one command text joined by newlines). Not reached: the
    /// SafeMode preview dialog, and the window's own result handling (it closes whatever the result).
    /// </summary>
    public class MariaDbUserManagementTests : IDisposable
    {
        /// <summary>
        /// Ten hex characters of a fresh GUID. xUnit makes a new class instance for each test, so
        /// each test gets its own database and account names and tests cannot collide on the shared
        /// server.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
        /// <summary>
        /// Computed on each use from the tag, so every reference names the same database, e.g.
        /// "s2usr_db_" plus the ten tag characters.
        /// </summary>
        private string Db => "s2usr_db_" + tag;
        /// <summary>
        /// Every session opened by this test. The first one runs the cleanup statements in Dispose,
        /// and all of them are shut down.
        /// </summary>
        private readonly List<DatabaseService> services = new List<DatabaseService>();
        /// <summary>
        /// Quoted 'name'@'host' strings built by NewUser, in creation order, for Dispose's DROP
        /// USER IF EXISTS.
        /// </summary>
        private readonly List<string> accounts = new List<string>();

        /// <summary>
        /// Any driver name other than "MySQL" gets the MariaDB driver.
        /// </summary>
        private static DatabaseInterface Driver(string driver) => driver == "MySQL"
            ? new MelsaVel.Source.Drivers.MySQL.MSDatabase()
            : new MelsaVel.Source.Drivers.MariaDB.MADatabase();

        /// <summary>The workspace's session as OpenUserManagement hands it to the window, with this test's database.</summary>
        private DatabaseService Open(string driver = "MariaDB")
        {
            var database = Driver(driver);
            // The session itself connects to shop, not to the test database, because that database
            // does not exist yet on the first call.
            Assert.True(database.Connect(TestSessions.MariaDbParams("melsa", "melsa-pass", "shop")), database.LastError());
            // The already-connected driver is handed straight to the session. The Connection
            // carries only the driver name and the default database.
            var service = new DatabaseService(new Connection { DriverName = driver, Database = "shop" }) { database = database, IsDisconnected = false };
            services.Add(service);
            // The database and its one-row table are created only by the first session. A second
            // Open would otherwise fail, because CREATE TABLE has no IF NOT EXISTS and Run asserts
            // success.
            if (services.Count == 1)
            {
                // The single row id = 1 is what the signed-in read checks expect to see.
                Run(service, "CREATE DATABASE IF NOT EXISTS `" + Db + "`; CREATE TABLE `" + Db + "`.t (id INT); INSERT INTO `" + Db + "`.t VALUES (1);");
            }
            return service;
        }

        private static QueryResultInterface Run(DatabaseService service, string sql) => TestSessions.Run(service, sql);

        /// <summary>CreateNewUser, then the name, host and password boxes and the limit boxes copied in by GetQueries.</summary>
        private SQLUser NewUser(string name, string host, string password)
        {
            // WillCreate makes UpdateUserQuery emit CREATE USER. IsLoaded is needed because Apply
            // skips users that are not loaded.
            var user = new SQLUser { WillCreate = true, IsLoaded = true };
            // The placeholder name and host sit in Value and the real ones in EditedValue, so the
            // driver sees them as edits.
            user.Name.Value = "new_user";
            user.Host.Value = "localhost";
            user.Name.EditedValue = name;
            user.Host.EditedValue = host;
            user.Password.EditedValue = password;
            // The three resource limits are set to zero.
            user.ResourceMaxUpdates.EditedValue = int.Parse("0");
            user.ResourceMaxConnections.EditedValue = int.Parse("0");
            user.ResourceMaxQuestions.EditedValue = int.Parse("0");
            // Single quotes in the name are doubled for the cleanup statement, so o'q becomes
            // 'o''q'. The host is used as given (localhost or % here).
            accounts.Add("'" + name.Replace("'", "''") + "'@'" + host + "'");
            return user;
        }

        /// <summary>GetQueries and ApplyChanges.</summary>
        private static (List<string> queries, QueryResultInterface result) Apply(DatabaseService service, params SQLUser[] users)
        {
            // Users keep their argument order, and each user's statements keep the driver's order.
            // Users never loaded add nothing.
            var queries = users.Where(u => u.IsLoaded).SelectMany(u => service.database.UpdateUserQuery(u)).ToList();
            // FLUSH PRIVILEGES is appended only when at least one statement was produced.
            if (queries.Count > 0) queries.Add("FLUSH PRIVILEGES;");
            // The whole batch goes out as one request. The last MariaDB test shows how the server
            // handles a failure partway through.
            var result = service.ExecuteQuery(new QueryParams(string.Join("\n", queries), QueryType.Data, "", null, QuerySyntax.Command));
            return (queries, result);
        }

        /// <summary>LoadData's user list.</summary>
        private static List<SQLUser> LoadList(DatabaseService service)
        {
            // Rows are ordered by user name. ParseMSData with true is the list form and leaves
            // IsLoaded false until LoadUser runs.
            var result = service.ExecuteQuery(new QueryParams("SELECT * FROM mysql.user ORDER BY user;", QueryType.Data, "", null, QuerySyntax.Command));
            Assert.Equal(QueryResultStatus.Success, result.Status);
            return result.Rows.Select(row => { var u = new SQLUser(); u.ParseMSData(row, true); return u; }).ToList();
        }

        /// <summary>LoadUser: the selected account's mysql.user and mysql.db rows.</summary>
        private static void LoadUser(DatabaseService service, SQLUser user)
        {
            // Name and host go through AddSingleQuote, so the quoted-name theory can find its
            // account.
            string where = " WHERE User = " + DatabaseUtils.AddSingleQuote(user.Name.Value) + " AND Host = " + DatabaseUtils.AddSingleQuote(user.Host.Value) + ";";
            var row = service.ExecuteQuery(new QueryParams("SELECT * FROM mysql.user" + where, QueryType.Data, "", null, QuerySyntax.Command)).Rows;
            // If no row matches, the user keeps what the list gave it.
            if (row.Count > 0) user.ParseMSData(row[0], false);
            // The mysql.db rows fill the per-database privileges. After this, Db and DbEdited
            // match, so an unedited user builds no statements.
            user.ParseMSPrivileges(service.ExecuteQuery(new QueryParams("SELECT * FROM mysql.db" + where, QueryType.Data, "", null, QuerySyntax.Command)).Rows);
        }

        private SQLUser Selected(DatabaseService service, string name, string host)
        {
            // Single throws when the account is missing or listed more than once for that host.
            var user = LoadList(service).Single(u => u.Name.Value == name && u.Host.Value == host);
            LoadUser(service, user);
            return user;
        }

        /// <summary>
        /// Returns the first column of each SHOW GRANTS row. The server prints backquoted names
        /// even though the account was written with single quotes.
        /// </summary>
        private static List<string> Grants(DatabaseService service, string account) =>
            service.ExecuteQuery(new QueryParams("SHOW GRANTS FOR " + account + ";")).Rows.Select(r => r.Raw(0)).ToList();

        /// <summary>A new session signed in as the account, as a connection with its user and password would be.</summary>
        private (bool ok, DatabaseInterface db) SignIn(string user, string pass)
        {
            var database = Driver("MariaDB");
            // Signs in with the test database as the default, so the unqualified table t resolves.
            bool ok = database.Connect(TestSessions.MariaDbParams(user, pass, Db));
            return (ok, database);
        }

        public void Dispose()
        {
            var service = services.FirstOrDefault();
            // A test that never opened a session has nothing to clean up.
            if (service == null) return;
            // Results are not asserted, and IF EXISTS lets names that were never created (or were
            // recorded twice) pass.
            foreach (var account in accounts)
            {
                service.ExecuteQuery(new QueryParams("DROP USER IF EXISTS " + account + ";"));
            }
            // The database is dropped after the accounts that were granted on it.
            service.ExecuteQuery(new QueryParams("DROP DATABASE IF EXISTS `" + Db + "`;"));
            foreach (var s in services) s.Shutdown();
        }

        [Fact]
        public void NewUserWithPasswordAndDatabaseGrantSignsInCanReadAndCannotWrite()
        {
            var service = Open();
            var name = "s2usr_" + tag;
            // LoadData: the per-database choices come from SHOW PRIVILEGES in lower case, the
            // databases from SHOW DATABASES.
            var privileges = Run(service, "SHOW PRIVILEGES;").Rows.Select(o => o.Raw("Privilege")?.ToLower() ?? "").ToList();
            Assert.Contains("select", privileges);
            Assert.Contains(Db, Run(service, "SHOW DATABASES;").Rows.Select(o => o.Raw("Database")));

            // The password holds a single quote to test escaping. The MariaDB driver writes it
            // with a backslash, as the expected CREATE USER shows.
            var user = NewUser(name, "localhost", "pa'ss");
            user.DbEdited[Db] = new List<string> { "select" };
            var (queries, result) = Apply(service, user);

            // Order: CREATE USER, then the per-database GRANT built from the lower-case "select"
            // in upper case, then the appended flush.
            Assert.Equal(new[]
            {
                "CREATE USER '" + name + "'@'localhost' IDENTIFIED BY 'pa\\'ss';",
                "GRANT SELECT ON `" + Db + "`.* TO '" + name + "'@'localhost';",
                "FLUSH PRIVILEGES;",
            }, queries);
            Assert.True(result.Status == 0, result.Message);
            Assert.Contains("GRANT SELECT ON `" + Db + "`.* TO `" + name + "`@`localhost`", Grants(service, "'" + name + "'@'localhost'"));

            // Signing in with the raw password proves the escaped form stored the same text.
            var (ok, signedIn) = SignIn(name, "pa'ss");
            Assert.True(ok, signedIn.LastError());
            Assert.Equal(new[] { "1" }, signedIn.AvailableConnection().Execute(new QueryParams("SELECT id FROM t;")).Rows.Select(r => r.Raw("id")));
            var insert = signedIn.AvailableConnection().Execute(new QueryParams("INSERT INTO t VALUES (2);"));
            // An error result has status 1, and the server's message is passed through.
            Assert.Equal(1, insert.Status);
            Assert.Contains("INSERT command denied", insert.Message);

            // The list shows the account once with its host; selecting it reads its grants.
            var listed = LoadList(service).Where(u => u.Name.Value == name).ToList();
            // Only one row for the name, with its host.
            Assert.Equal(new[] { "localhost" }, listed.Select(u => u.Host.Value));
            Assert.False(listed[0].IsLoaded);
            LoadUser(service, listed[0]);
            Assert.True(listed[0].IsLoaded);
            Assert.Equal(new[] { "select" }, listed[0].Db[Db]);
            // DbEdited is a copy of Db after loading, so nothing counts as pending.
            Assert.Equal(new[] { "select" }, listed[0].DbEdited[Db]);
            // A per-database grant does not show up as the global select flag.
            Assert.False(listed[0].GlobalPrivilegesDatabaseAndTableSelect.Value);
        }

        [Fact]
        public void EditingALoadedUserRevokesGrantsAndChangesThePassword()
        {
            var service = Open();
            var name = "s2usr_e_" + tag;
            var created = NewUser(name, "localhost", "old-pass");
            created.DbEdited[Db] = new List<string> { "select" };
            Assert.True(Apply(service, created).result.Status == 0);

            var user = Selected(service, name, "localhost");
            // Nothing edited yet: a loaded user builds no statement.
            Assert.Empty(service.database.UpdateUserQuery(user));
            user.Password.EditedValue = "new-pass";
            user.GlobalPrivilegesAdminProcess.EditedValue = true;
            user.DbEdited[Db] = new List<string> { "insert" };
            var (queries, result) = Apply(service, user);

            // The server reports "MariaDB 10.x", so the password goes through PASSWORD().
            Assert.Equal(new[]
            {
                "GRANT PROCESS ON *.* TO '" + name + "'@'localhost';",
                "SET PASSWORD FOR '" + name + "'@'localhost' = PASSWORD('new-pass');",
                "GRANT INSERT ON `" + Db + "`.* TO '" + name + "'@'localhost';",
                "REVOKE SELECT ON `" + Db + "`.* FROM '" + name + "'@'localhost';",
                "FLUSH PRIVILEGES;",
            }, queries);
            Assert.True(result.Status == 0, result.Message);

            // The old password must now fail, which shows SET PASSWORD took effect.
            Assert.False(SignIn(name, "old-pass").ok);
            var (ok, signedIn) = SignIn(name, "new-pass");
            Assert.True(ok, signedIn.LastError());
            // SELECT was revoked, and INSERT is now allowed with status 0.
            Assert.Contains("SELECT command denied", signedIn.AvailableConnection().Execute(new QueryParams("SELECT id FROM t;")).Message);
            Assert.Equal(0, signedIn.AvailableConnection().Execute(new QueryParams("INSERT INTO t VALUES (2);")).Status);

            // A fresh load shows the global PROCESS flag and the new database set.
            var reloaded = Selected(service, name, "localhost");
            Assert.True(reloaded.GlobalPrivilegesAdminProcess.Value);
            Assert.Equal(new[] { "insert" }, reloaded.Db[Db]);
        }

        [Fact]
        public void SameNameOnLocalhostAndAnyHostAreSeparateAccountsLoadedAndDroppedApart()
        {
            var service = Open();
            var name = "s2usr_h_" + tag;
            // An empty password gives a CREATE USER with no IDENTIFIED BY clause, as checked for
            // the % host.
            var local = NewUser(name, "localhost", "");
            local.DbEdited[Db] = new List<string> { "select" };
            var any = NewUser(name, "%", "");
            any.DbEdited[Db] = new List<string> { "insert", "delete" };
            var (queries, result) = Apply(service, local, any);
            Assert.Contains("CREATE USER '" + name + "'@'%';", queries);
            Assert.True(result.Status == 0, result.Message);

            // Ordinal sort puts '%' (0x25) before 'l' (0x6C), so the expected order is %,
            // localhost.
            Assert.Equal(new[] { "%", "localhost" }, LoadList(service).Where(u => u.Name.Value == name).Select(u => u.Host.Value).OrderBy(h => h, StringComparer.Ordinal));
            var loadedLocal = Selected(service, name, "localhost");
            var loadedAny = Selected(service, name, "%");
            Assert.Equal(new[] { "select" }, loadedLocal.Db[Db]);
            // Each host's grants are read by its own WHERE on User and Host, so they stay apart.
            Assert.Equal(new[] { "insert", "delete" }, loadedAny.Db[Db]);

            // Deleting drops only the account with that host; its pending grant edits are dropped too.
            loadedLocal.WillDelete = true;
            // This pending edit on a user marked for deletion produces no GRANT. Only the DROP is
            // emitted.
            loadedLocal.DbEdited[Db] = new List<string> { "update" };
            // The unedited % account contributes nothing, so the batch is the DROP plus the flush.
            var (dropQueries, dropResult) = Apply(service, loadedLocal, loadedAny);
            Assert.Equal(new[] { "DROP USER '" + name + "'@'localhost';", "FLUSH PRIVILEGES;" }, dropQueries);
            Assert.True(dropResult.Status == 0, dropResult.Message);
            Assert.Equal(new[] { "%" }, LoadList(service).Where(u => u.Name.Value == name).Select(u => u.Host.Value));
        }

        /// <summary>A MariaDB connection gets MADatabase, a MySQL one MSDatabase: each writes its own statements.</summary>
        [Theory]
        [InlineData("MariaDB")]
        [InlineData("MySQL")]
        public void NameWithAQuoteIsCreatedLoadedAndDropped(string driver)
        {
            var service = Open(driver);
            // The name holds a single quote. The suffix is four tag characters plus "Ma" or "My",
            // so the two theory runs use different names.
            var name = "s2usr_o'q_" + tag.Substring(0, 4) + driver.Substring(0, 2);
            var user = NewUser(name, "localhost", "x");
            user.DbEdited[Db] = new List<string> { "select" };
            var (queries, result) = Apply(service, user);
            // The statements are added to the failure message so a rejected batch can be read
            // directly.
            Assert.True(result.Status == 0, result.Message + " | " + string.Join(" ", queries));

            var loaded = Selected(service, name, "localhost");
            Assert.Equal(new[] { "select" }, loaded.Db[Db]);
            loaded.WillDelete = true;
            var dropped = Apply(service, loaded).result;
            Assert.True(dropped.Status == 0, dropped.Message);
            // The list no longer has the name under any host.
            Assert.DoesNotContain(LoadList(service), u => u.Name.Value == name);
        }

        [Fact]
        public void AFailingStatementLaterInTheBatchIsReportedAndEarlierOnesStay()
        {
            var service = Open();
            var first = "s2usr_f1_" + tag;
            var taken = "s2usr_f2_" + tag;
            // Creates the account that the later batch tries to create again.
            Assert.True(Apply(service, NewUser(taken, "localhost", "")).result.Status == 0);

            var newOne = NewUser(first, "localhost", "");
            // Recording the same account twice is harmless, because the cleanup uses IF EXISTS.
            var again = NewUser(taken, "localhost", "");
            again.DbEdited[Db] = new List<string> { "select" };
            // Batch: CREATE first, CREATE taken (fails), GRANT on taken, FLUSH.
            var result = Apply(service, newOne, again).result;

            Assert.Equal(QueryResultStatus.Error, result.Status);
            // The server's error message names the duplicate account.
            Assert.Contains("Operation CREATE USER failed for '" + taken + "'@'localhost'", result.Message);
            // MariaDB runs the statements one by one: the first account exists, the grant after the failure never ran.
            Assert.Single(LoadList(service), u => u.Name.Value == first);
            // Db is empty because the grant after the failed statement never ran.
            Assert.Empty(Selected(service, taken, "localhost").Db);
        }
    }

    /// <summary>
    /// Tools > User Management for PostgreSQL against the test server (127.0.0.1:54321).
    /// UserManagementPostgreSQL is a WPF window and cannot be created: each test makes the calls it
    /// makes — LoadData's pg_user list parsed with ParsePGData, CreateNewUser ("new_user", WillCreate,
    /// IsLoaded), the name/password boxes and role checkboxes copied into the EditedValues, GetQueries
    /// (database.UpdateUserQuery for each loaded user in list order) and ApplyChanges (one request,
    /// statements joined by newlines, an error status alerted). Not reached: the window's own table,
    /// schema and column privilege statements (PrivilegeQueries/PrivilegeQuery/CurrentPrivilegesQuery
    /// are private methods of the WPF window), and the SafeMode preview.
    /// </summary>
    public class PostgresUserManagementTests : IDisposable
    {
        /// <summary>
        /// A per-test tag, as in the MariaDB class.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
        /// <summary>
        /// The session is given the PostgreSQL driver name and the shop database. The connected
        /// driver is attached in the constructor.
        /// </summary>
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "PostgreSQL", Database = "shop" });
        private readonly PGDatabase database = new PGDatabase();
        /// <summary>
        /// Only successful sign-ins are kept, and they are closed in Dispose.
        /// </summary>
        private readonly List<PGDatabase> signedIn = new List<PGDatabase>();
        /// <summary>
        /// Role names as written, dropped with and without the "_renamed" suffix.
        /// </summary>
        private readonly List<string> roles = new List<string>();
        private string CreatedDb => "s2usr_pgdb_" + tag;

        public PostgresUserManagementTests()
        {
            // Connect asserts that the driver connected, then attaches it to the session on shop.
            TestSessions.Connect(service, database, TestSessions.PostgresParams());
        }

        private SQLUser NewRole(string name, string password)
        {
            // PostgreSQL roles have no host, so only the name and password are set.
            var user = new SQLUser { WillCreate = true, IsLoaded = true };
            user.Name.Value = "new_user";
            // As in NewUser, the placeholder stays in Value and the real name goes in EditedValue.
            user.Name.EditedValue = name;
            user.Password.EditedValue = password;
            roles.Add(name);
            return user;
        }

        private (List<string> queries, QueryResultInterface result) Apply(params SQLUser[] users)
        {
            var queries = users.Where(u => u.IsLoaded).SelectMany(u => service.database.UpdateUserQuery(u)).ToList();
            // Unlike the MariaDB helper, nothing is appended. The statements go as one request.
            return (queries, service.ExecuteQuery(new QueryParams(string.Join("\n", queries))));
        }

        private List<SQLUser> LoadList()
        {
            // ORDER BY 1 sorts on the first column, the role name.
            var result = service.ExecuteQuery(new QueryParams("SELECT * FROM pg_catalog.pg_user ORDER BY 1;"));
            Assert.Equal(ErrorHandle.StatusCode.OK, result.Status);
            // ParsePGData marks each row as loaded, so listed roles can be edited and applied
            // directly.
            return result.Rows.Select(row => { var u = new SQLUser(); u.ParsePGData(row); return u; }).ToList();
        }

        private (bool ok, PGDatabase db) SignIn(string user, string pass)
        {
            var db = new PGDatabase();
            bool ok = db.Connect(TestSessions.PostgresParams(user, pass));
            // Failed sign-ins are not kept, so Dispose only closes live connections.
            if (ok) signedIn.Add(db);
            return (ok, db);
        }

        public void Dispose()
        {
            // Sign-in connections are closed before the roles they use are dropped.
            foreach (var db in signedIn) db.Close();
            var c = database.AvailableConnection();
            // The database is dropped before the roles, because PostgreSQL cannot drop a role that
            // still owns a database.
            c?.Execute(new QueryParams("DROP DATABASE IF EXISTS " + CreatedDb + ";"));
            // Each role is tried both as written and with "_renamed", which covers the rename
            // test.
            foreach (var role in roles.Concat(roles.Select(r => r + "_renamed")))
            {
                // AddDoubleQuote lets names with spaces or quotes be dropped.
                c?.Execute(new QueryParams("DROP ROLE IF EXISTS " + DatabaseUtils.AddDoubleQuote(role) + ";"));
            }
            database.Close();
            service.Shutdown();
        }

        [Fact]
        public void NewRoleWithPasswordAndCreateDbSignsInAndMayCreateADatabase()
        {
            var name = "s2usr_pg_" + tag;
            var user = NewRole(name, "pa'ss");
            user.GlobalPrivilegesAdminCreateDatabase.EditedValue = true;
            var (queries, result) = Apply(user);

            // PostgreSQL escapes the quote by doubling it ('pa''ss'), while MariaDB used a
            // backslash. The role name is double-quoted.
            Assert.Equal(new[] { "CREATE USER \"" + name + "\" WITH CREATEDB PASSWORD 'pa''ss';" }, queries);
            Assert.True(result.Status == ErrorHandle.StatusCode.OK, result.Message);

            var listed = LoadList().Single(u => u.Name.Value == name);
            Assert.True(listed.IsLoaded);
            Assert.True(listed.GlobalPrivilegesAdminCreateDatabase.Value);
            Assert.False(listed.GlobalPrivilegesAdminSuperuser.Value);
            // A freshly listed role has no edits, so it produces no statements.
            Assert.Empty(service.database.UpdateUserQuery(listed));

            Assert.False(SignIn(name, "wrong").ok);
            var (ok, role) = SignIn(name, "pa'ss");
            Assert.True(ok, role.LastError());
            // CREATEDB lets the new role create a database, and it drops it again right away.
            var create = role.AvailableConnection().Execute(new QueryParams("CREATE DATABASE " + CreatedDb + ";"));
            Assert.True(create.Status == ErrorHandle.StatusCode.OK, create.Message);
            Assert.Equal(0, role.AvailableConnection().Execute(new QueryParams("DROP DATABASE " + CreatedDb + ";")).Status);
        }

        [Fact]
        public void EditsOfTwoLoadedRolesApplyInOneRequest()
        {
            var a = "s2usr_pga_" + tag;
            var b = "s2usr_pgb_" + tag;
            var newA = NewRole(a, "old-pass");
            newA.GlobalPrivilegesAdminCreateDatabase.EditedValue = true;
            Assert.True(Apply(newA, NewRole(b, "")).result.Status == ErrorHandle.StatusCode.OK);

            // Rows come back sorted by name, and "pga" sorts before "pgb", so the first is a and
            // the second is b.
            var listed = LoadList().Where(u => u.Name.Value == a || u.Name.Value == b).ToList();
            var (userA, userB) = (listed[0], listed[1]);
            userA.Password.EditedValue = "new-pass";
            userA.GlobalPrivilegesAdminCreateDatabase.EditedValue = false;
            userB.Name.EditedValue = b + "_renamed";
            var (queries, result) = Apply(userA, userB);

            // The flag change comes before the password change for a, and b's rename follows, all
            // in one request.
            Assert.Equal(new[]
            {
                "ALTER USER \"" + a + "\" WITH NOCREATEDB;",
                "ALTER USER \"" + a + "\" PASSWORD 'new-pass';",
                "ALTER USER \"" + b + "\" RENAME TO \"" + b + "_renamed\";",
            }, queries);
            Assert.True(result.Status == ErrorHandle.StatusCode.OK, result.Message);

            Assert.False(SignIn(a, "old-pass").ok);
            var (ok, role) = SignIn(a, "new-pass");
            Assert.True(ok, role.LastError());
            // NOCREATEDB took effect for the signed-in role.
            Assert.Contains("permission denied to create database", role.AvailableConnection().Execute(new QueryParams("CREATE DATABASE " + CreatedDb + ";")).Message);
            Assert.Contains(LoadList(), u => u.Name.Value == b + "_renamed");
        }

        [Fact]
        public void NameNeedingQuotesIsCreatedAsWrittenAndDropped()
        {
            // Mixed case, spaces and embedded double quotes all need quoting.
            var name = "S2usr \"Q\" " + tag;
            var (queries, result) = Apply(NewRole(name, ""));
            // The inner double quotes are doubled. With no password or flags, the clause after
            // WITH is empty, and the server accepts it.
            Assert.Equal(new[] { "CREATE USER \"S2usr \"\"Q\"\" " + tag + "\" WITH ;" }, queries);
            Assert.True(result.Status == ErrorHandle.StatusCode.OK, result.Message);

            var listed = LoadList().Single(u => u.Name.Value == name);
            listed.WillDelete = true;
            // A password edit on a role marked for deletion is not used. Only the DROP is
            // produced.
            listed.Password.EditedValue = "ignored";
            var (dropQueries, dropResult) = Apply(listed);
            Assert.Equal(new[] { "DROP USER IF EXISTS \"S2usr \"\"Q\"\" " + tag + "\";" }, dropQueries);
            Assert.True(dropResult.Status == ErrorHandle.StatusCode.OK, dropResult.Message);
            Assert.DoesNotContain(LoadList(), u => u.Name.Value == name);
        }

        [Fact]
        public void AFailingStatementIsReportedAndTheWholeRequestIsUndone()
        {
            var taken = "s2usr_pgt_" + tag;
            var first = "s2usr_pgf_" + tag;
            Assert.True(Apply(NewRole(taken, "")).result.Status == ErrorHandle.StatusCode.OK);

            // The new role comes first in the batch and the duplicate second.
            var result = Apply(NewRole(first, "x"), NewRole(taken, "")).result;

            // Any non-OK status counts as the failure here.
            Assert.NotEqual(ErrorHandle.StatusCode.OK, result.Status);
            Assert.Contains("role \"" + taken + "\" already exists", result.Message);
            // One request is one implicit transaction: the role created before the failure is gone too.
            Assert.DoesNotContain(LoadList(), u => u.Name.Value == first);
        }
    }
}
