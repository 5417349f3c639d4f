using MelsaVel.Source.Windows.Form;

namespace MelsaVel.Source.Models
{
    public static partial class SQLDriverUtils
    {
        /// <summary>
        /// Whether Form gives the driver a form, so a new connection of it can be made: every
        /// driver but SQL Server, for which the app has no form.
        /// </summary>
        public static bool HasForm(SQLDriver driver) => driver != SQLDriver.Unknown && driver != SQLDriver.MicrosoftSQLServer;

        /// <summary>The form that edits the connection, by its driver; null for a driver that has no form.</summary>
        public static FormConnection Form(Connection connection)
        {
            switch (connection.Driver())
            {
                case SQLDriver.MySQL: return new FormMySQL(connection);
                case SQLDriver.MariaDB: return new FormMariaDB(connection);
                case SQLDriver.PostgreSQL: return new FormPostgreSQL(connection);
                case SQLDriver.Greenplum: return new FormGreenplum(connection);
                case SQLDriver.Cockroach: return new FormCockroach(connection);
                case SQLDriver.Redshift: return new FormRedshift(connection);
                case SQLDriver.Vertica: return new FormVertica(connection);
                case SQLDriver.Oracle: return new FormOracle(connection);
                case SQLDriver.SQLite: return new FormSQLite(connection);
                case SQLDriver.DuckDB: return new FormDuckDB(connection);
                case SQLDriver.LibSQL: return new FormLibSQL(connection);
                case SQLDriver.CloudflareD1: return new FormCloudflareD1(connection);
                case SQLDriver.Redis: return new FormRedis(connection);
                case SQLDriver.MongoDB: return new FormMongo(connection);
                case SQLDriver.ElasticSearch: return new FormElasticSearch(connection);
                case SQLDriver.Cassandra: return new FormCassandra(connection);
                case SQLDriver.Snowflake: return new FormSnowflake(connection);
                case SQLDriver.ClickHouse: return new FormClickHouse(connection);
                case SQLDriver.BigQuery: return new FormBigQuery(connection);
                case SQLDriver.Athena: return new FormAthena(connection);
                case SQLDriver.DynamoDB: return new FormDynamoDB(connection);
                case SQLDriver.InfluxDB: return new FormInfluxDB(connection);
                default: return null;
            }
        }
    }
}
