using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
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
    /// The sessions several test files open on the servers of tests/servers.sh: the ConnectionParams
    /// the service builds for the PostgreSQL (127.0.0.1:54321) and MariaDB (127.0.0.1:33061) test
    /// servers, the driver handed to a DatabaseService on database shop, and a PostgreSQL test's
    /// own schema dropped at the end.
    /// </summary>
    internal static class TestSessions
    {
        internal static ConnectionParams PostgresParams(string user = "melsa", string pass = "melsa-pass") =>
            new ConnectionParams("127.0.0.1", "54321", 0, 0, null, "", false, user, pass, "shop", "", "", "", "", 0, null, "", "", 0);

        // tLSMode 0 (preferred), as a new connection has it; the test server has no TLS.
        internal static ConnectionParams MariaDbParams(string user = "melsa", string pass = "melsa-pass", string db = "shop") =>
            new ConnectionParams("127.0.0.1", "33061", 0, 0, new List<object>(), "", false,
                user, pass, db, "", "", "", "", 0, new List<string>(), "", "", 0);

        /// <summary>A SQLite database file as the service opens it (the file is the host).</summary>
        internal static ConnectionParams SqliteParams(string file) =>
            new ConnectionParams(file, "0", 0, 0, null, "", false, "", "", "", "", "", "", "", 0, null, "", "", 0);

        /// <summary>Runs a statement through the session (Data, Command syntax) and asserts it succeeded.</summary>
        internal static QueryResultInterface Run(DatabaseService service, string sql)
        {
            var result = service.ExecuteQuery(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command));
            Assert.True(result.Status == 0, result.Message);
            return result;
        }

        /// <summary>Connects the driver and hands it to the session on database shop (and the schema, when one is given).</summary>
        internal static void Connect(DatabaseService service, DatabaseInterface database, ConnectionParams p, string schema = null)
        {
            Assert.True(database.Connect(p), database.LastError());
            service.database = database;
            service.DatabaseName = "shop";
            if (schema != null) service.SchemaName = schema;
        }

        /// <summary>
        /// The driver DatabaseService.InitDatabase picks for the session's connection (filled as its
        /// form fills it), connected with the ConnectionParams that Connect's direct branch builds
        /// from that connection. Connect itself is not run: it asks for secrets through WPF.
        /// </summary>
        internal static bool ConnectAsFilled(DatabaseService service)
        {
            typeof(DatabaseService).GetMethod("InitDatabase", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null });
            Connection c = service.connection;
            if (service.DatabaseName == "") service.DatabaseName = c.Database;
            var p = new ConnectionParams(c.GetTrimmedDatabaseHost(), c.GetDatabasePort().ToString(), c.tLSMode,
                c.tLSNegotiation, c.TlsKeyPaths, c.TlsKeyPassword, c.IsOverSSH == 1, c.GetTrimmedDatabaseUser(), c.DatabasePassword ?? "",
                service.DatabaseName, c.DatabaseUserRole, c.Authenticator, c.DatabaseWarehouse, c.DatabaseEncoding, c.DriverVersion,
                c.GetOtherOptions(), c.DatabaseType, c.ServerNameIndication, c.UseSock) { DatabasePath = c.DatabasePath };
            return service.database.Connect(p);
        }

        /// <summary>
        /// A connection form's Test connection: the session for the connection as the form's
        /// BuildConnection filled it, Init(false) (the form's passwords as typed) on the session's queue,
        /// which picks the driver (InitDatabase), connects it and loads the sidebar (ReloadData).
        /// </summary>
        internal static async Task<DatabaseService> FormConnect(Connection connection)
        {
            var service = new DatabaseService(connection);
            var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            service.DatabaseConnect += ok => connected.TrySetResult(ok);
            var init = service.Queue.Enqueue(async () => { await service.Init(false); });
            // A failed connect goes on to the error alert (WPF): the driver's message is asserted first.
            Assert.True(await connected.Task.WaitAsync(TimeSpan.FromSeconds(20)), service.database?.LastError());
            await init.WaitAsync(TimeSpan.FromSeconds(20));
            return service;
        }

        /// <summary>Drops the test's schema (when one is given), closes the driver and shuts the session down.</summary>
        internal static void DropSchemaAndClose(DatabaseService service, PGDatabase database, string schema)
        {
            if (schema != null)
            {
                database.AvailableConnection()?.Execute(new QueryParams("DROP SCHEMA IF EXISTS " + schema + " CASCADE;"));
            }
            database.Close();
            service.Shutdown();
        }
    }
}
