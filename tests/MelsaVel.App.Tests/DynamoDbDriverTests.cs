using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using MelsaVel.Source.Drivers.DynamoDB;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The DynamoDB driver against moto's local DynamoDB on 127.0.0.1:50051 (tests/servers.sh),
    /// created as DatabaseService.InitDatabase creates it for a DynamoDB connection (new DNDatabase,
    /// then Connect with the region in the host field, the access key as user, the secret as
    /// password) and driven through the service's ReloadData, FetchRowQuery and ExecuteQuery as the
    /// sidebar, the table tab and the query editor call them. The connection form has no endpoint
    /// field: the client takes the AWS SDK's own endpoint setting, AWS_ENDPOINT_URL_DYNAMODB, which
    /// these tests point at moto. The app cannot create tables or put items (CanCreateTable is
    /// false, its only statement is a JSON Scan request), so the tables and items are made through
    /// the AWS SDK here. Tables start with "s2dyn_"; each test deletes its own.
    /// </summary>
    public class DynamoDbDriverTests : IDisposable
    {
        private const string Endpoint = "http://127.0.0.1:50051";
        private const string Region = "us-east-1";
        private readonly List<string> tables = new List<string>();
        private readonly List<DatabaseService> services = new List<DatabaseService>();
        private readonly AmazonDynamoDBClient admin;

        static DynamoDbDriverTests()
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_DYNAMODB", Endpoint);
        }

        public DynamoDbDriverTests()
        {
            admin = new AmazonDynamoDBClient("s2dyn-key", "s2dyn-secret", new AmazonDynamoDBConfig { ServiceURL = Endpoint, AuthenticationRegion = Region });
        }

        private static ConnectionParams Params(string region, string key = "s2dyn-key", string secret = "s2dyn-secret")
            => new ConnectionParams(region, "", 0, 0, null, "", false, key, secret, "", "", "", "", "", 0, null, "", "", 0);

        private DatabaseService Open()
        {
            var database = new DNDatabase();
            Assert.True(database.Connect(Params(Region)), database.LastError());
            var service = new DatabaseService(new Connection { DriverName = "DynamoDB", Database = "dynamodb" }) { database = database, IsDisconnected = false };
            services.Add(service);
            return service;
        }

        /// <summary>A table keyed by the string "id", holding the given items.</summary>
        private string Table(string name, params Dictionary<string, AttributeValue>[] items)
        {
            tables.Add(name);
            admin.CreateTableAsync(new CreateTableRequest
            {
                TableName = name,
                KeySchema = new List<KeySchemaElement> { new KeySchemaElement("id", KeyType.HASH) },
                AttributeDefinitions = new List<AttributeDefinition> { new AttributeDefinition("id", ScalarAttributeType.S) },
                BillingMode = BillingMode.PAY_PER_REQUEST,
            }).GetAwaiter().GetResult();
            foreach (var item in items)
                admin.PutItemAsync(name, item).GetAwaiter().GetResult();
            return name;
        }

        private static Dictionary<string, AttributeValue> Item(string id, string name, int qty)
            => new Dictionary<string, AttributeValue> { ["id"] = new AttributeValue { S = id }, ["name"] = new AttributeValue { S = name }, ["qty"] = new AttributeValue { N = qty.ToString() } };

        /// <summary>The table tab's page: the fetch query and the rows its callback hands over.</summary>
        private static QueryResultInterface Page(DatabaseService service, SQLItem item, int limit, string where)
        {
            var query = service.FetchRowQuery(item, null, 0, limit, "", where, false);
            query.UseCompactRows = true;
            QueryResultInterface result = null;
            service.ExecuteQuery(query, (finished, res) => result = res);
            return result;
        }

        private static string[] Ids(QueryResultInterface result) => result.Rows.Select(row => row.Raw("id")).OrderBy(id => id, StringComparer.Ordinal).ToArray();

        public void Dispose()
        {
            foreach (var name in tables)
            {
                try { admin.DeleteTableAsync(name).GetAwaiter().GetResult(); } catch (ResourceNotFoundException) { }
            }
            admin.Dispose();
            foreach (var service in services) service.Shutdown();
        }

        [Fact]
        public void TablesAreListedInTheSidebarAndTheirItemsReadInTheTableTabAndQueryEditor()
        {
            var table = Table("s2dyn_shop", Item("a1", "Ann", 3), Item("b2", "Bob", 5),
                new Dictionary<string, AttributeValue>
                {
                    ["id"] = new AttributeValue { S = "c3" },
                    ["tags"] = new AttributeValue { SS = new List<string> { "x", "y" } },
                    ["info"] = new AttributeValue { M = new Dictionary<string, AttributeValue> { ["ok"] = new AttributeValue { BOOL = true } } },
                });
            var service = Open();
            Assert.Equal("DynamoDB : TLS", service.database.ServerInfo());

            // The sidebar: every table of the account, in the one "tables" schema.
            service.ReloadData();
            var item = service.Tables.Single(t => t.Name == table);
            Assert.Equal(("tables", "tables.s2dyn_shop"), (item.Schema, item.Oid));

            // The table tab: a Scan of the table, one column per attribute, typed from the values.
            var page = Page(service, item, 100, "");
            Assert.Equal((0, "Ok"), (page.Status, page.Message));
            Assert.Equal(new[] { "a1", "b2", "c3" }, Ids(page));
            var columns = page.Columns.ToDictionary(c => c.Name);
            Assert.Equal(new[] { "id", "info", "name", "qty", "tags" }, columns.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(DataType.MG_number, columns["qty"].Type);
            var c3 = page.Rows.Single(row => row.Raw("id") == "c3");
            Assert.Equal(("{ ok: true }", null), (c3.Raw("info"), c3.Raw("qty")));
            Assert.Contains(c3.Raw("tags"), new[] { "[x, y]", "[y, x]" });

            // The query editor: a Scan request as JSON, its values in DynamoDB's typed form.
            var edited = service.ExecuteQuery(new QueryParams(
                "{\"TableName\":\"s2dyn_shop\",\"FilterExpression\":\"qty > :q\",\"ExpressionAttributeValues\":{\":q\":{\"N\":\"4\"}}}"));
            Assert.Equal((0, "Ok"), (edited.Status, edited.Message));
            Assert.Equal(new[] { "b2" }, Ids(edited));
            Assert.Equal("Bob", edited.Rows[0].Raw("name"));
        }

        [Fact]
        public void TheSidebarListsTablesPastTheFirstPageOfListTables()
        {
            // ListTables answers 100 names a page; the rest come only by following LastEvaluatedTableName.
            var names = Enumerable.Range(0, 101).Select(i => Table($"s2dyn_many_{i:D3}")).ToList();
            var service = Open();

            service.ReloadData();

            Assert.Equal(names, service.Tables.Select(t => t.Name).Where(n => n.StartsWith("s2dyn_many_")).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void TheTableTabPagesByItsLimitAndAWhereWithExclusiveStartKeyContinues()
        {
            var table = Table("s2dyn_pages", Item("p1", "a", 1), Item("p2", "b", 2), Item("p3", "c", 3), Item("p4", "d", 4));
            var service = Open();
            var item = new SQLItem("tables." + table, "tables", table, "table", service.database);

            var first = Page(service, item, 2, "");
            Assert.Equal((0, 2), (first.Status, first.Rows.Count));
            var next = Page(service, item, 2, "{\"ExclusiveStartKey\":{\"id\":\"" + first.Rows[1].Raw("id") + "\"}}");
            Assert.Equal((0, 2), (next.Status, next.Rows.Count));
            Assert.Equal(new[] { "p1", "p2", "p3", "p4" }, Ids(first).Concat(Ids(next)).OrderBy(id => id, StringComparer.Ordinal));
        }

        [Fact]
        public void AFilterOnTheTableTabFindsOnlyTheMatchingItems()
        {
            var table = Table("s2dyn_filter", Item("f1", "Ann", 3), Item("f2", "Bob", 5), Item("f3", "Cy", 5));
            var service = Open();
            var item = new SQLItem("tables." + table, "tables", table, "table", service.database);
            var columns = Page(service, item, 100, "").Columns;

            // One column's filter, as the filter bar builds it; the value takes the column's type (N).
            var where = DatabaseHelper.GetFilterCondition(service.database, "5", "qty", "=", columns);
            var filtered = Page(service, item, 100, where);
            Assert.Equal((0, "Ok"), (filtered.Status, filtered.Message));
            Assert.Equal(new[] { "f2", "f3" }, Ids(filtered));

            // "Any column", as the database search builds it, over string columns only.
            var anyWhere = DatabaseHelper.GetFilterCondition(service.database, "f1", "Any column", "=", columns.Where(c => c.Name == "id").ToList());
            Assert.Equal(new[] { "f1" }, Ids(Page(service, item, 100, anyWhere)));
        }

        [Fact]
        public void AFailingRequestIsAnErrorResultAndTheConnectionStaysUsable()
        {
            var table = Table("s2dyn_errors", Item("e1", "Ann", 1));
            var service = Open();
            var item = new SQLItem("tables." + table, "tables", table, "table", service.database);

            var missing = service.ExecuteQuery(new QueryParams("{\"TableName\":\"s2dyn_no_such_table\"}"));
            Assert.Equal(1, missing.Status);
            Assert.Contains("not found", missing.Message, StringComparison.OrdinalIgnoreCase);

            // Text that is no JSON object becomes a request with no table, which the server refuses.
            var notJson = service.ExecuteQuery(new QueryParams("SELECT * FROM s2dyn_errors"));
            Assert.Equal(1, notJson.Status);
            Assert.NotEqual("", notJson.Message);

            var badFilter = Page(service, item, 100, "{\"FilterExpression\":\"qty >\"}");
            Assert.Equal(1, badFilter.Status);
            Assert.NotEqual("", badFilter.Message);

            var after = Page(service, item, 100, "");
            Assert.Equal(0, after.Status);
            Assert.Equal(new[] { "e1" }, Ids(after));
        }

        [Fact]
        public void ConnectRefusesAMissingRegionOrKeyAndSaysWhich()
        {
            var database = new DNDatabase();
            Assert.False(database.Connect(Params("  ")));
            Assert.Equal("Enter the AWS region.", database.LastError());
            Assert.False(database.Connect(Params(Region, key: " ")));
            Assert.Equal("Enter the access key and the secret key.", database.LastError());
            Assert.False(database.Connect(Params(Region, secret: "")));
            Assert.Equal("Enter the access key and the secret key.", database.LastError());
            Assert.Null(database.AvailableConnection());
        }
    }
}
