/*
 * Runs the MongoDB driver end to end through DatabaseService. Each test first calls Open, which
 * connects and checks that the driver is an MGDatabase. Run then sends command text, and Page
 * reads a collection page. Open keeps the service in a field, so Run and Page need it called
 * first, and Dispose can close the driver and shut the service down after the test. The address
 * test calls a static method and never opens a service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The MongoDB driver (MGDatabase, through Debian's libmongoc and libbson) against the MongoDB
    /// stand-in of stubs/MongoServer on 127.0.0.1:27018 (tests/servers.sh). The connection is filled
    /// as FormMongo fills it: the whole address, with the database, in the password field. Each test
    /// has a database of its own.
    /// </summary>
    public class MongoDriverTests : IDisposable
    {
        /// <summary>
        /// The name is the prefix plus the first 12 hex digits of a new GUID. xUnit makes a new
        /// instance for each test, so no two tests share a database or its collections.
        /// </summary>
        private readonly string db = "s2mg_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private DatabaseService service;

        private DatabaseService Open()
        {
            service = new DatabaseService(new Connection
            {
                DriverName = "Mongo", DatabaseHost = "127.0.0.1", DatabasePort = "27018", Database = db,
                DatabasePassword = "mongodb://127.0.0.1:27018/" + db,
            });
            // LastError is the assertion message, so a failed connect shows the driver's reason.
            Assert.True(TestSessions.ConnectAsFilled(service), service.database.LastError());
            Assert.IsType<MGDatabase>(service.database);
            return service;
        }

        private QueryResultInterface Run(string text, QuerySyntax syntax) =>
            service.ExecuteQuery(new QueryParams(text, QueryType.Data, "", null, syntax));

        /// <summary>The table tab's page: the rows its callbacks hand over, one document at a time.</summary>
        private List<RowInterface> Page(SQLItem item)
        {
            var rows = new List<RowInterface>();
            // Continuations of this task run asynchronously instead of inline on the thread of the
            // callback that completes it.
            var done = new TaskCompletionSource<QueryResultInterface>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The callback gets finished false with each batch of rows, then finished true with
            // the final result; only that last call completes the task.
            service.ExecuteQuery(service.FetchRowQuery(item, null, 0, 100, "", "", false), (finished, result) =>
            {
                if (finished) done.TrySetResult(result);
                else lock (rows) rows.AddRange(result.Rows);
            });
            // The wait is bounded, so a page that never ends fails the test instead of hanging it.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(10)), "the page never finished");
            Assert.Equal(0, done.Task.Result.Status);
            return rows;
        }

        public void Dispose()
        {
            // These are null-conditional because the service is still null when Open never ran, as
            // in the address test.
            service?.database?.Close();
            service?.Shutdown();
        }

        [Fact]
        public void ConnectsListsDatabasesAndCollectionsReadsDocumentsAndReportsTheServersError()
        {
            Open();
            Assert.Equal("Mongo 5.0.0", service.database.ServerInfo());
            Assert.Equal(0, Run("{\"insert\": \"people\", \"documents\": [{\"_id\": 1, \"name\": \"Zoë Ünal 東京\", \"note\": null}, " +
                "{\"_id\": 2, \"name\": \"Bo\", \"note\": \"x\"}, {\"_id\": 3, \"name\": \"Cy\", \"note\": \"y\"}]}", QuerySyntax.Command).Status);

            // The sidebar: the server's databases, then the collections of the one open.
            service.ReloadData();
            Assert.Contains(db, service.Databases.Select(d => d.Name));
            var people = Assert.Single(service.Tables);
            Assert.Equal((db, "people"), (people.Schema, people.Name));

            // The table tab reads in batches of two (find, then getMore).
            var rows = Page(people);
            // Rows keep _id order across both batches, the raw _id is the text "1", and the null
            // note comes back as null, not as text.
            Assert.Equal(new[] { ("1", "Zoë Ünal 東京", null), ("2", "Bo", "x"), ("3", "Cy", "y") },
                rows.Select(r => (r.Raw("_id"), r.Raw("name"), r.Raw("note"))));

            var again = Run("{\"insert\": \"people\", \"documents\": [{\"_id\": 2, \"name\": \"Bo\"}]}", QuerySyntax.Command);
            // Status 1 marks the failed insert, and its message carries the server's duplicate-key
            // text naming the database and collection.
            Assert.Equal(1, again.Status);
            Assert.Contains("E11000 duplicate key error collection: " + db + ".people", again.Message);
        }

        [Fact]
        public void DatabaseListShowsEachNameUnderItsColumn()
        {
            Open();
            Assert.Equal(0, Run("{\"insert\": \"people\", \"documents\": [{\"_id\": 1}]}", QuerySyntax.Command).Status);
            var listed = service.database.AvailableConnection().Execute(new QueryParams("", QueryType.Database, syntax: QuerySyntax.Command));
            // No column name is assumed: whichever single column the listing has is the one read.
            Assert.Contains(db, listed.Rows.Select(r => r.Raw(listed.Columns.Single().Name)));
        }

        [Fact]
        public void TunnelAddressPutsThePortRightAfterTheHost()
        {
            // The host is replaced by the loopback address plus the given port, while the
            // credentials and the query after "/" are kept.
            Assert.Equal("mongodb://melsa:pw@127.0.0.1:4100/?authSource=admin", MGDatabase.TunnelURL("mongodb://melsa:pw@db.example/?authSource=admin", "4100"));
            Assert.Equal("mongodb://127.0.0.1:4100/", MGDatabase.TunnelURL("mongodb://db.example/", "4100"));
        }

        [V8Fact]
        public void TheShellInsertsOneDocumentAndFindsIt()
        {
            Open();
            Assert.Equal(0, Run("db.people.insertOne({ name: 'Zoë 東京', note: null })", QuerySyntax.MongoShell).Status);

            var found = Run("db.people.find()", QuerySyntax.MongoShell);
            Assert.Equal(0, found.Status);
            var row = Assert.Single(found.Rows);
            Assert.Equal(("Zoë 東京", null), (row.Raw("name"), row.Raw("note")));
            // The insert gave no _id, so the server made an ObjectId, read back as extended JSON
            // holding 24 hex digits.
            Assert.Matches("^{\"\\$oid\":\"[0-9a-f]{24}\"}$", row.Raw("_id"));
        }
    }
}
