/*
 * Sets out what every database driver provides to the rest of the program: connecting and checking
 * the link, browsing databases, schemas and items, and building the text for selects, edits, dumps
 * and restores. Read-only Has and Can properties report which features a driver offers. Most edit
 * builders return a List<string>, so one change can take several statements. The item loaders take
 * an explicit ConnectionInterface argument.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Drivers.SQL.Protocols
{
    public interface DatabaseInterface
    {
        /// <summary>
        /// Connect reports only a bool; LastError is the single member here that returns error
        /// text.
        /// </summary>
        bool Connect(ConnectionParams p);
        void Close();
        bool Ping();
        String LastError();
        /// <summary>
        /// Both return a ConnectionInterface, and callers can set that interface's IsBusy flag.
        /// </summary>
        ConnectionInterface Connection();
        ConnectionInterface AvailableConnection();

        /// <summary>
        /// These three are settable, unlike the Has and Can flags further down, which are
        /// read-only.
        /// </summary>
        bool EnableFunctionSection { get; set; }
        bool EnableSequenceSection { get; set; }
        String Version { get; set; }

        /// <summary>
        /// Database-level work; creation takes an encoding and a collation, and the operations that
        /// change something answer with an SQLResponse.
        /// </summary>
        List<SQLDatabase> LoadDatabases();
        List<string> LoadSchemas(string database, bool includeSystemSchema);
        SQLResponse UseDatabase(string database);
        SQLResponse CreateDatabase(string database, string encoding, string collation);
        SQLResponse DropDatabase(string database);
        SQLResponse CreateSchema(string schema);

        /// <summary>
        /// Both loaders take the connection to use and a lazyLoadItem flag; LoadItems returns
        /// SQLItemSection values instead of bare SQLItem.
        /// </summary>
        List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem);
        List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem);
        SQLResponse LoadPrimary(SQLItem item);
        List<string> DataTypes();
        List<object> Operators();
        string SSLCipher();
        string ServerInfo();
        SQLDriver Driver();
        string DefaultDataType();
        string EscapeChar();
        string Escape(string value);
        string AddQuote(string value);
        /// <summary>
        /// SelectAllQuery returns plain text, while SelectQuery returns QueryParams and also takes
        /// offset, limit, orderBy, a where filter, allowFiltering and defaultOrderBy.
        /// </summary>
        string SelectAllQuery(SQLItem item, List<string> columns);
        bool SupportPaging(SQLItem item);
        QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy);
        string TableStructureQuery(SQLItem item);
        string TableIndexQuery(SQLItem item);
        /// <summary>
        /// With the defaults, a call can omit estimate, condition and allowFiltering, which gives
        /// false, an empty condition and false.
        /// </summary>
        string CountRowsQuery(SQLItem item, bool estimate = false, string condition = "", bool allowFiltering = false);
        string TableCreationQuery(SQLItem item);
        /// <summary>
        /// includeSequencesAndDefineTypes defaults to true; the companion below returns an unnamed
        /// pair of string lists built from the same item and result.
        /// </summary>
        List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true);
        (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res);
        string TableInfoQuery(SQLItem item);
        string DumpDatabaseHeader();
        string DumpDatabaseFooter();
        /// <summary>
        /// Restore and backup share an identical parameter list and both return a
        /// List&lt;string&gt;, with gzip last in each.
        /// </summary>
        List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip);
        List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip);
        /// <summary>
        /// Read-only capability flags that callers can check before they use the matching members.
        /// </summary>
        bool HasSchema { get; }
        bool HasFunction { get; }
        bool HasSequences { get; }
        bool HasIndex { get; }
        bool HasTableColumn { get; }
        bool CanFilterProcessesInDatabase { get; }

        /// <summary>
        /// Transaction control comes back as strings, and none of the three takes a connection.
        /// </summary>
        string BeginTransaction();
        string RollBackTransaction();
        string CommitTransaction();

        /// <summary>
        /// Row edits are built from RowInterface values; DeleteRowQuery takes a list of rows, while
        /// each InsertRowQuery overload takes a single row.
        /// </summary>
        List<string> UpdateRowQuery(SQLItem item, RowInterface row);
        List<string> UpdateUserQuery(SQLUser user);

        List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows);
        List<string> InsertRowQuery(SQLItem item, RowInterface row);
        List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns);
        /// <summary>
        /// Bulk insert takes its values as a list of string lists, the target columns, and an
        /// SQLOnDuplicate choice of ERROR, UPDATE or REPLACE.
        /// </summary>
        List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate);

        List<string> TruncateItemQuery(SQLItem item);
        List<string> InsertItemQuery(SQLItem item);
        List<string> DeleteItemQuery(SQLItem item, bool ifExist);
        List<string> RenameItemQuery(SQLItem item);
        List<string> AlterItemQuery(SQLItem item);
        List<string> AlterTableUpdateViewQuery(SQLItem item);
        List<string> AlterTableUpdateFunctionQuery(SQLItem item);
        /// <summary>
        /// SupportedEncodings gives each entry as a string-to-string dictionary; ChangeEncoding
        /// here returns a string, whereas ConnectionInterface.ChangeEncoding returns a bool.
        /// </summary>
        List<Dictionary<string, string>> SupportedEncodings();
        string ChangeEncoding(string encoding);
        string CurrentEncoding();

        bool CanKillQuery { get; }

        /// <summary>
        /// ProcessListQuery takes database names; KillProcessQuery takes RowInterface rows.
        /// </summary>
        List<string> ProcessListQuery(List<string> databases);
        List<string> KillProcessQuery(List<RowInterface> rows);

        List<string> CloneItemQuery(SQLItem item);

        void LoadTableForeignKey(SQLItem item);

        /// <summary>
        /// Delete and truncate options each have their own read-only flag.
        /// </summary>
        bool CanIgnoreForeignKeyOnDelete { get; }
        bool CanCascadeOnDelete { get; }
        bool CanRestartIdentityOnTruncate { get; }
        bool CanCascadeOnTruncate { get; }

        bool ShouldDisableForeignKeyCheck { get; }

        bool CanCreateTable { get; }
        bool CanCreateView { get; }
        bool CanCreateMaterializedView { get; }
        bool CanCreateFunction { get; }
        bool HasUserManagement { get; }

        /// <summary>
        /// Dump and restore options come as full and default lists; SupportBackupAndRestore sits
        /// beside them.
        /// </summary>
        Dictionary<string, string> VersionsSupported();
        List<string> DumpDatabaseOptions();
        List<string> DumpDatabaseDefaultOptions();
        List<string> RestoreDatabaseOptions();
        List<string> RestoreDatabaseDefaultOptions();
        bool SupportBackupAndRestore { get; }
        bool AllowAlterColumnPosition { get; }
        /// <summary>
        /// Constraint changes take an SQLForeignKey rather than an SQLItem.
        /// </summary>
        List<string> AlterTableDeleteContraint(SQLForeignKey key);
        List<string> AlterTableInsertConstraint(SQLForeignKey key);


        bool SupportSQLExportOptions { get; }
        bool SupportLimitQueryRowsReturned { get; }
        /// <summary>
        /// AllTableStatistics and TableOverview take database and schema names; TableStatistic
        /// takes a database and one item.
        /// </summary>
        List<string> AllTableStatistics(string database, string schema);
        List<string> TableStatistic(string database, SQLItem item);
        List<string> TableOverview(string database, string schema);

        List<string> AlterTableCommentOnTableQuery(SQLItem item);
        bool AllowCommentOnTable { get; }

        void LoadItemMetaData(SQLItem item);

        /// <summary>
        /// Trigger insert and update each take the item plus a RowInterface.
        /// </summary>
        bool HasTrigger { get; }
        List<string> TableTriggerQuery(SQLItem item);
        List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row);
        List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row);

        bool HasCrossDatabaseForeignKey { get; }
        bool HasLazyLoadItems { get; }
    }
}
