using System;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// The database type MCP tools report for a connection: its driver, and the name agents read
    /// in the "driver" and "database_type" fields (the driver's own name, as the app stores it).
    /// </summary>
    public sealed class MCPDatabaseType
    {
        private MCPDatabaseType(SQLDriver? driver, string rawValue)
        {
            Driver = driver;
            RawValue = rawValue;
        }

        /// <summary>The driver; null when the connection's driver is unknown.</summary>
        public SQLDriver? Driver { get; }

        public string RawValue { get; }

        public static MCPDatabaseType FromDriver(SQLDriver driver)
        {
            return driver == SQLDriver.Unknown
                ? new MCPDatabaseType(null, RawValueFor(driver))
                : new MCPDatabaseType(driver, RawValueFor(driver));
        }

        /// <summary>
        /// Spelled out rather than taken from ToString, which may give either name of the value
        /// PostgreSQL and Postgres share.
        /// </summary>
        public static string RawValueFor(SQLDriver driver)
        {
            switch (driver)
            {
                case SQLDriver.MySQL: return "MySQL";
                case SQLDriver.MariaDB: return "MariaDB";
                case SQLDriver.PostgreSQL: return "PostgreSQL";
                case SQLDriver.Greenplum: return "Greenplum";
                case SQLDriver.Cockroach: return "Cockroach";
                case SQLDriver.Redshift: return "Redshift";
                case SQLDriver.Vertica: return "Vertica";
                case SQLDriver.MicrosoftSQLServer: return "MicrosoftSQLServer";
                case SQLDriver.Oracle: return "Oracle";
                case SQLDriver.SQLite: return "SQLite";
                case SQLDriver.DuckDB: return "DuckDB";
                case SQLDriver.LibSQL: return "LibSQL";
                case SQLDriver.CloudflareD1: return "CloudflareD1";
                case SQLDriver.Redis: return "Redis";
                case SQLDriver.MongoDB: return "MongoDB";
                case SQLDriver.ElasticSearch: return "ElasticSearch";
                case SQLDriver.Cassandra: return "Cassandra";
                case SQLDriver.Snowflake: return "Snowflake";
                case SQLDriver.ClickHouse: return "ClickHouse";
                case SQLDriver.BigQuery: return "BigQuery";
                case SQLDriver.Athena: return "Athena";
                case SQLDriver.DynamoDB: return "DynamoDB";
                case SQLDriver.InfluxDB: return "InfluxDB";
                default: return "Unknown";
            }
        }
    }
}
