namespace MelsaVel.Source.Models
{
    /// <summary>
    /// The database engine a connection talks to; each value picks its driver class in
    /// DatabaseService.InitDatabase.
    /// </summary>
    public enum SQLDriver
    {
        Unknown,
        MySQL,
        MariaDB,
        PostgreSQL,
        Greenplum,
        Cockroach,
        Redshift,
        Vertica,
        MicrosoftSQLServer,
        Oracle,
        SQLite,
        DuckDB,
        LibSQL,
        CloudflareD1,
        Redis,
        MongoDB,
        ElasticSearch,
        Cassandra,
        Snowflake,
        ClickHouse,
        BigQuery,
        Athena,
        DynamoDB,
        InfluxDB,
        /// <summary>The shorter name some callers use for PostgreSQL; the same value.</summary>
        Postgres = PostgreSQL,
    }
}
