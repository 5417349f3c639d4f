using MelsaVel.Source.Models;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// What an export's file name can be made of: the connection, database, schema and table it
    /// comes from, and the name used when the patterns give nothing.
    /// </summary>
    public class ExportFileNameContext
    {
        public Connection Connection { get; set; }
        public string DatabaseName { get; set; }
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        /// <summary>What the table pattern gives when there is no table.</summary>
        public string TableNameFallback { get; set; } = "";
        public string DefaultName { get; set; } = "";

        /// <summary>A query result: the n-th result of the service's current database.</summary>
        public static ExportFileNameContext ForResult(DatabaseService databaseSv, int index)
        {
            return new ExportFileNameContext
            {
                Connection = databaseSv?.connection,
                DatabaseName = databaseSv?.DatabaseName,
                SchemaName = databaseSv?.SchemaName,
                TableNameFallback = "result_" + index,
                DefaultName = "result_" + index
            };
        }

        public static ExportFileNameContext ForTable(DatabaseService databaseSv, string name, string schema)
        {
            return new ExportFileNameContext
            {
                Connection = databaseSv?.connection,
                DatabaseName = databaseSv?.DatabaseName,
                SchemaName = schema,
                TableName = name,
                TableNameFallback = name ?? "",
                DefaultName = name ?? ""
            };
        }

        /// <summary>Several objects of one database: named after the database.</summary>
        public static ExportFileNameContext ForDatabase(DatabaseService databaseSv, string database, string schema)
        {
            return new ExportFileNameContext
            {
                Connection = databaseSv?.connection,
                DatabaseName = database,
                SchemaName = schema,
                TableNameFallback = "unknown_table",
                DefaultName = database ?? ""
            };
        }
    }
}
