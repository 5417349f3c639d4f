using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MelsaVel.Source.Drivers.BigQuery;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The BigQuery driver (BQDatabase over stubs/Google.Cloud.BigQuery.V2) against the BigQuery
    /// stand-in of stubs/BigQueryServer on 127.0.0.1:19050 (tests/servers.sh), reached through
    /// BIGQUERY_ENDPOINT; it signs in with a service account key file made here, whose token_uri names
    /// the stand-in's token endpoint. The connection is filled as FormBigQuery fills it: the project
    /// id in the host field, the dataset as database, the key file as the first key path. Each test
    /// has a project of its own.
    /// </summary>
    public class BigQueryDriverTests : IDisposable
    {
        private readonly string keyFile = Path.Combine(Path.GetTempPath(), "melsavel-bq-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly string project = "melsa-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly List<DatabaseService> services = new List<DatabaseService>();

        static BigQueryDriverTests()
        {
            Environment.SetEnvironmentVariable("BIGQUERY_ENDPOINT", "http://127.0.0.1:19050/bigquery/v2/");
        }

        public BigQueryDriverTests()
        {
            using var rsa = RSA.Create(2048);
            File.WriteAllText(keyFile, new JObject
            {
                ["type"] = "service_account",
                ["project_id"] = project,
                ["private_key_id"] = "k1",
                ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
                ["client_email"] = "melsa@" + project + ".iam.gserviceaccount.com",
                ["client_id"] = "1",
                ["token_uri"] = "http://127.0.0.1:19050/token",
            }.ToString());
        }

        private DatabaseService Open(string dataset)
        {
            var service = new DatabaseService(new Connection
            {
                DriverName = "BigQuery", DatabaseHost = project, Database = dataset, Authenticator = "", DatabaseUser = "",
                TlsKeyPaths = new List<object> { keyFile },
            });
            services.Add(service);
            Assert.True(TestSessions.ConnectAsFilled(service), service.database.LastError());
            Assert.IsType<BQDatabase>(service.database);
            return service;
        }

        public void Dispose()
        {
            foreach (var service in services) service.Shutdown();
            File.Delete(keyFile);
        }

        [Fact]
        public void ConnectsListsDatasetsAndTablesReadsRowsAndReportsTheServersError()
        {
            // A project without datasets yet: the connection without a dataset makes one.
            TestSessions.Run(Open(""), "CREATE SCHEMA shop;");

            var service = Open("shop");
            TestSessions.Run(service, "CREATE TABLE shop.people (id INT64, name STRING, seen STRING);");
            TestSessions.Run(service, "INSERT INTO shop.people VALUES (1, 'Zoë Ünal 東京', '2026-03-04T10:15:00'), (2, NULL, NULL), (3, 'Bo', 'later');");

            // The sidebar: the project's datasets, then the tables of the one open.
            service.ReloadData();
            Assert.Equal(new[] { "shop" }, service.Databases.Select(d => d.Name));
            Assert.Equal(new[] { ("shop", "people", "table") }, service.Tables.Select(t => (t.Schema, t.Name, t.Type)));

            // Three rows come in two pages (the stand-in pages by two); a date-like text stays text.
            var rows = TestSessions.Run(service, "SELECT id, name, seen FROM `shop`.`people` ORDER BY id;");
            Assert.Equal(new[] { "id", "name", "seen" }, rows.Columns.Select(c => c.Name));
            Assert.Equal(new[] { ("1", "Zoë Ünal 東京", "2026-03-04T10:15:00"), ("2", null, null), ("3", "Bo", "later") },
                rows.Rows.Select(r => (r.Raw("id"), r.Raw("name"), r.Raw("seen"))));

            var missing = service.ExecuteQuery(new QueryParams("SELECT * FROM shop.nosuch;"));
            Assert.Equal(1, missing.Status);
            Assert.Equal("no such table: shop.nosuch", missing.Message);
        }

        [Fact]
        public void TableReadWithoutARowLimitReadsEveryRow()
        {
            TestSessions.Run(Open(""), "CREATE SCHEMA shop;");
            var service = Open("shop");
            TestSessions.Run(service, "CREATE TABLE shop.people (id INT64);");
            TestSessions.Run(service, "INSERT INTO shop.people VALUES (1), (2);");
            service.ReloadData();

            // The table tab without a row limit asks from offset 0 with limit -1.
            var query = service.FetchRowQuery(service.Tables.Single(), null, 0, -1, "id", "", false);
            Assert.Equal(new[] { "1", "2" }, TestSessions.Run(service, query.Raw).Rows.Select(r => r.Raw("id")));
        }

        [Fact]
        public void EditedColumnIsChangedByBigQuerysAlterColumnAndRenameColumnActions()
        {
            TestSessions.Run(Open(""), "CREATE SCHEMA shop;");
            var service = Open("shop");
            TestSessions.Run(service, "CREATE TABLE shop.people (id INT64, name STRING);");
            service.ReloadData();
            var item = service.Tables.Single();
            // The stand-in has no INFORMATION_SCHEMA.COLUMNS: the structure rows are read in the structure query's shape.
            var structure = TestSessions.Run(service, "SELECT 'id' AS column_name, 'INT64' AS data_type, NULL AS collation_name, NULL AS description " +
                "UNION ALL SELECT 'name', 'STRING', NULL, NULL;").Rows;

            StructureEdit.Edit(item, RowType.Structure, structure[1], "column_name", "full_name");
            var (sql, ok, error) = StructureEdit.Commit(service);
            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "ALTER TABLE `shop`.`people`\nRENAME COLUMN `name` TO `full_name`;" }, sql);
            Assert.Empty(TestSessions.Run(service, "SELECT full_name FROM shop.people;").Rows);

            // A type and description change (which the stand-in cannot run) name the column as loaded.
            item = service.Tables.Single();
            StructureEdit.Edit(item, RowType.Structure, structure[0], "data_type", "NUMERIC");
            StructureEdit.Edit(item, RowType.Structure, structure[0], "description", "key");
            Assert.Equal(new[] { "ALTER TABLE `shop`.`people`\nALTER COLUMN `id` SET DATA TYPE NUMERIC,\nALTER COLUMN `id` SET OPTIONS(description=\"key\");" },
                DatabaseHelper.GenerateSQL(service));
        }
    }
}
