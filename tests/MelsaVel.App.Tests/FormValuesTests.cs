using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MelsaVel.Source.Drivers.ClickHouse;
using MelsaVel.Source.Drivers.MariaDB;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Models;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// What the connection forms save reaches the driver as the user picked it: the forms' lists
    /// are read from their XAML (a form saves the picked item's index), the model as the form
    /// fills it, and the drivers against the test servers (tests/servers.sh).
    /// </summary>
    public class FormValuesTests
    {
        /// <summary>The items of a form's combo box, in order, as the form's SelectedIndex counts them.</summary>
        private static List<string> FormList(string form, string comboName)
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "MelsaVel"))) root = Path.GetDirectoryName(root);
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var combo = XDocument.Load(Path.Combine(root, "MelsaVel", "src", "Windows", "Form", form + ".xaml"))
                .Descendants().Single(e => (string)e.Attribute(x + "Name") == comboName);
            return combo.Elements().Select(item => (string)item.Attribute("Content")).ToList();
        }

        /// <summary>
        /// FormMariaDB saves the SSL mode as its list index; MADatabase must read that index as the
        /// mode the item names: the backup and restore tools get it as --ssl-mode.
        /// </summary>
        [Fact]
        public void MariaDbSslModeIsTheOnePicked()
        {
            var modes = FormList("FormMariaDB", "SSLMode");
            Assert.Equal(5, modes.Count);
            foreach (var mode in modes)
            {
                var p = new ConnectionParams("127.0.0.1", "33061", modes.IndexOf(mode), 0, new List<object>(), "", false,
                    "melsa", "melsa-pass", "shop", "", "", "", "", 0, new List<string>(), "", "", 0);
                var command = new MADatabase().BackupDatabaseCommand(p, "melsa", "melsa-pass", "127.0.0.1", "33061", false, null, "shop",
                    new List<string>(), "shop.sql", "10", false);
                Assert.Contains("--ssl-mode=" + mode + " ", string.Join(" ", command));
            }
        }

        /// <summary>FormClickHouse saves the database it names in Database: the driver opens that one.</summary>
        [Fact]
        public void ClickHouseOpensTheFormsDatabase()
        {
            var form = new Connection { DriverName = "ClickHouse", DriverVersion = 0, Database = "melsa_no_such_db" };
            var p = new ConnectionParams("127.0.0.1", "8124", 0, 0, null, "", false, "melsa", "melsa-pass", form.Database, "", "", "",
                form.DatabaseEncoding, form.DriverVersion, null, "", "", 0);
            var database = new CHDatabase();
            Assert.False(database.Connect(p));
            // ClickHouse's own text, not its compressed bytes.
            Assert.Contains("melsa_no_such_db", database.LastError());
        }

        /// <summary>
        /// Elasticsearch and InfluxDB keep a URL in the host field: over SSH the tunnel goes to the
        /// URL's host and port. SQLite and DuckDB keep the file in the host field: the start window's
        /// line shows it.
        /// </summary>
        [Fact]
        public void ModelReadsTheFieldsTheFormsFill()
        {
            var es = new Connection { DriverName = "ElasticSearch", DatabaseHost = "https://search.internal:9243", IsOverSSH = 1 };
            Assert.Equal(("search.internal", 9243), (es.GetDatabaseTunnelHost(), es.GetDatabasePort()));
            var influx = new Connection { DriverName = "InfluxDB", DatabaseHost = "http://metrics.internal:8086", DatabasePort = "", IsOverSSH = 1 };
            Assert.Equal(("metrics.internal", 8086), (influx.GetDatabaseTunnelHost(), influx.GetDatabasePort()));
            var postgres = new Connection { DriverName = "PostgreSQL", DatabaseHost = "db.internal", DatabasePort = "6432" };
            Assert.Equal(("db.internal", 6432), (postgres.GetDatabaseTunnelHost(), postgres.GetDatabasePort()));
            var sqlite = new Connection { DriverName = "SQLite", DatabaseHost = "/data/shop.db", Database = "shop.db" };
            Assert.Equal("/data/shop.db", sqlite.Detail);
        }
    }
}
