using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2;
using Google.Apis.Services;
using Google.Cloud.BigQuery.V2;
using Google.Apis.Bigquery.v2.Data;
using Google.Api.Gax;
using Google.Api.Gax.Rest;
using Google.Apis.Auth.OAuth2.Responses;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using System.ComponentModel.Design;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.MySQL;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Drivers.BigQuery
{
    internal class BQDatabase : DatabaseInterface
    {
        private ConnectionInterface _connection;

        //For listing Functions
        public bool EnableFunctionSection { get; set; } = false;
       
        //For listing Sequences (user can enable this option in Advanced tab)
        public bool EnableSequenceSection { get; set; } = false;

        //The database version displayed in the Info popup
        public string Version { get; set; } = "";

        //OAuth scopes requested for the BigQuery credential
        private readonly string[] s_scopes = new string[]
        {
            BigqueryService.Scope.Bigquery,
            BigqueryService.Scope.BigqueryInsertdata,
            BigqueryService.Scope.DevstorageFullControl,
            BigqueryService.Scope.CloudPlatform,
            "https://www.googleapis.com/auth/drive.readonly"
        };

        //Connect to the database server using ConnectionParams
        public bool Connect(ConnectionParams p)
        {
            string host = p.Host;
            // The service-account key JSON is read from the first TLS path entry. When there is
            // none, an empty string is passed on and the authenticator value decides how to sign
            // in.
            string keyJson = p.TLSPaths != null && p.TLSPaths.Count > 0 ? p.TLSPaths[0].ToString() : "";


            try
            {

                // Item1 is the base credential and Item2 is the credential handed to the client
                // builder. Both go to CheckToken before the client is built.
                var credsTuple = BQAuth.Credential(p.Authenticator ?? "", keyJson, p.User ?? "", s_scopes);
                var credential = credsTuple.Item1;
                var tokenCred = credsTuple.Item2;

                // The token is checked before any client exists, so sign-in problems surface as
                // BQAuthException with its own message instead of failing on the first API call.
                BQAuth.CheckToken(credential, tokenCred, p.User ?? "");

                // The host field carries the project id. A null host throws from CheckNotNull and
                // is reported through the general catch.
                BigQueryClient pt = new BigQueryClientBuilder
                {
                    ProjectId = GaxPreconditions.CheckNotNull(host, "projectId"),
                    Credential = tokenCred,
                }.Build();

                // Without a dataset the call lists datasets, and with one it fetches that dataset.
                // Either call fails through the catches below when the project or dataset cannot
                // be reached, so Connect returns false before a connection is kept. The results
                // themselves are not used.
                if (string.IsNullOrWhiteSpace(p.Db))
                {
                    var list = pt.ListDatasets().Select(o => new SQLDatabase(o.Reference.DatasetId)).ToList();
                }
                else
                {
                    var megaDataset = pt.GetDataset(p.Db);
                }

                // The connection is stored only after every check above has passed, so a failed
                // Connect never replaces it with an unchecked client.
                _connection = new BQConnection(pt);

                Version = LoadVersion();

                return true;
            }
            catch (BQAuthException ex)
            {
                _LastError = ex.Message;
                return false;
            }
            catch (Google.GoogleApiException ex)
            {
                _LastError = BQExtension.ErrorMessage(ex);
                return false;
            }
            catch (System.Exception e)
            {
                _LastError = e.Message;
                return false;
            }
        }
        public void Close() { }

        //Check whether the connection is usable
        public bool Ping() => true;

        //Return a string that describes the error which is returned in the last operation
        //It is used when a database operation fails, the error will be displayed beautifully
        private string _LastError = "";
        public string LastError() => _LastError;

        public ConnectionInterface Connection() => _connection;

        //A method to return a connection which can do other database activities
        //If app uses only one connection, this connection must not busy when executing this method
        //In case the app uses many connections (connection pool), you can write some codes here to return one usable free connection
        public ConnectionInterface AvailableConnection()
        {
            //If app uses only one connection and this connection is busy -> it will return null

            if (_connection == null || _connection.IsBusy)
            {
                return null; //busy
            }

            return _connection;
        }

        //A list of data types which are supported by the Database driver
        //This list of data types is shown in the popup menu when editing the table structure
        public List<string> DataTypes() => new List<string>(){
        "STRING", "BYTES", "INTEGER", "INT64", "FLOAT", "FLOAT64", "NUMERIC", "BIGNUMERIC", "BOOLEAN", "BOOL", "TIMESTAMP", "DATE", "TIME", "DATETIME", "INTERVAL", "RECORD", "STRUCT"
    };
        //The list of comparison operators
        //This list of operators is shown in the popup menu when adding ou editing a table filter
        public List<object> Operators() => new List<object>()
    {
    "=",
    "<>",
    "<",
    ">",
    "<=",
    ">=",
    null,
    "IN",
    "NOT IN",
    null,
    "IS NULL",
    "IS NOT NULL",
    null,
    "BETWEEN",
    "NOT BETWEEN",
    null,
    "Contains",
    "Not contains",
    null,
    "Has prefix",
    "Has suffix",
    };

        //Return a string that displays the detail of cipher information in using SSL connection
        //This string is then displayed in Info popup (right sidebar)
        public string SSLCipher()
        {
            return "HTTPS";
        }

        //Return a string that displays the detail of database version
        //The string is then displayed in Info popup (right sidebar)
        public string ServerInfo()
        {
            return Version;
        }

        //Return the driver type in MelsaVel.Source.Models.SQLDriver enum
        //For example: For BigQuery driver, return MelsaVel.Source.Models.SQLDriver.BigQuery
        public MelsaVel.Source.Models.SQLDriver Driver() => MelsaVel.Source.Models.SQLDriver.BigQuery;

        //Return a string represents the data type which will be used in case of unknown data type detected in database server
        //For example: BigQuery's data type is STRING
        public string DefaultDataType() => "STRING";

        //The escape character used by the database driver, typically is '`'
        public string EscapeChar() => "`";
        //The escape function used by the database driver
        public string Escape(string value)
        {
            // Without a connection the value is returned unescaped, so output built before Connect
            // is not escaped.
            if (_connection == null)
            {
                return value;
            }

            return _connection.Escape(value);
        }
        //Generate a statement by adding quotes and escaping the input value
        //This is used in various purposes, such as creating COPY command
        public string AddQuote(string value)
        {
            string escapeChar = this.EscapeChar();

            // Backtick quoting is applied both with and without a connection; only the inner
            // escaping depends on the connection.
            if (_connection != null)
            {
                string escapedValue = _connection.Escape(value);
                return $"{escapeChar}{escapedValue}{escapeChar}";
            }

            return $"{escapeChar}{value}{escapeChar}";
        }
        //Change the current database
        public SQLResponse UseDatabase(string database)
        {
            // Switching dataset only checks that the dataset can be fetched. A failure is returned
            // as a message rather than thrown.
            if (AvailableConnection() is BQConnection conn)
            {
                try
                {
                    var megaDataset = conn.Pt?.GetDataset(database);
                    return new SQLResponse(true, "");
                }
                catch (Google.GoogleApiException ex)
                {
                    return new SQLResponse(false, BQExtension.ErrorMessage(ex));
                }
                catch (System.Exception ex)
                {
                    return new SQLResponse(false, ex.Message);
                }
            }

            return new SQLResponse(false, "Could not connect to the database");
        }

        //Create new database
        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            return new SQLResponse(true, "");
        }

        //Remove selected database
        public SQLResponse DropDatabase(string database)
        {
            if (AvailableConnection() is ConnectionInterface conn)
            {
                // A BigQuery dataset is dropped as a schema. Without CASCADE, BigQuery rejects the
                // drop when the dataset still holds tables.
                string query = string.Format("DROP SCHEMA {0};", database.Backtick());

                var res = conn.Execute(new QueryParams(query));

                // A Status of 0 means success.
                return new SQLResponse(res.Status == 0, res.Message);
            }

            return new SQLResponse(false, "Could not connect to database");
        }
        //Create new schema
        public SQLResponse CreateSchema(string schema)
        {
            //Schema does not support in this database

            return new SQLResponse(true, "");
        }

        //Returns a list of SQLItem which will be displayed in sidebar in case the database does not support schema
        //In case the database supports syntax "SHOW TABLES FROM <DB>", etc, you can write codes here
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            string query = this.TableListingQuery(schemaName);
            var res = conn.Execute(new QueryParams(query));
            List<SQLItem> objs = new List<SQLItem>();

            foreach (var row in res.Rows)
            {

                string oid = row.Raw(0) ?? "";
                string schema = row.Raw(1) ?? "";
                string name = row.Raw(2) ?? "";
                string type = "table";

                // INFORMATION_SCHEMA table_type values map to the sidebar types. Any other value,
                // such as BASE TABLE, is listed as a table.
                if (row.Raw(3) == "VIEW")
                {
                    type = "view";
                }
                else if (row.Raw(3) == "MATERIALIZED VIEW")
                {
                    type = "materializedview";
                }

                SQLItem item = new SQLItem(oid, schema, name, type, this);

                objs.Add(item);
            }

            // Items are sorted by name so that the sidebar order does not depend on the order the
            // server returns.
            return objs.OrderBy(o => o.Name).ToList();
        }
        //Returns a list of SQLItemSection which will be displayed in sidebar in case the database supports schema
        //The result is a list of Section, each section contains a list of table objects.


        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            SQLItemSection func_section = new SQLItemSection("Functions");
            SQLItemSection tables_section = new SQLItemSection("Tables");

            // Both sections are always returned. The Functions section stays empty when function
            // listing is off or no free connection is available.
            var availConn = AvailableConnection();

            if (availConn != null)
            {
                if (this.EnableFunctionSection)
                {
                    string funcQ = this.FunctionListingQuery(schemaName);

                    var funcRes = availConn.Execute(new QueryParams(funcQ));

                    foreach (var row in funcRes.Rows)
                    {
                        string oid = row.Raw("oid") ?? "";
                        string schema = row.Raw("function_schema") ?? "";
                        string name = row.Raw("function_name") ?? "";

                        SQLItem item = new SQLItem(oid, schema, name, "function", this);
                        func_section.Members.Add(item);

                    }

                    func_section.Members = func_section.Members.OrderBy(o => o.Name).ToList();
                }
            }

            // Tables are loaded through the conn argument, while functions use the free
            // connection found above.
            tables_section.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);


            List<SQLItemSection> sections = new List<SQLItemSection>()
        {
            func_section,
            tables_section
        };

            return sections;
        }
        //Load primary key(s) of the given item's table
        public SQLResponse LoadPrimary(SQLItem item)
        {
            // Primary column(s) is not existed in this database
            return new SQLResponse(true, "");
        }
        //Generate a query to retrieve the item creation statemet from backend server (for showing in Structure only)
        public string TableCreationQuery(SQLItem item)
        {
            // Tables and views read their DDL from INFORMATION_SCHEMA.TABLES, and routines read
            // theirs from ROUTINES. Any other type yields an empty query.
            switch (item.Type)
            {
                case "table":
                case "materializedview":
                case "view":
                    return string.Format("SELECT ddl as create_statement FROM {0}.INFORMATION_SCHEMA.TABLES WHERE table_name={1};",
                    item.Schema.Backtick(),
                    item.Name.SingleQuote());

                case "procedure":
                case "function":
                    return string.Format("SELECT ddl as create_statement,routine_definition as definition FROM {0}.`INFORMATION_SCHEMA`.`ROUTINES` WHERE routine_name={1};",
                    item.Schema.Backtick(),
                    item.Name.SingleQuote());

                default:
                    return "";
            }
        }
        //Generate a list of one or more queries to retrieve other objects of the given item, such as Sequence, Constraint
        //The result of queries are then parsed in GeneralDumpDatabaseCreationStatement method to generate the item creation statemet which will be used in Dump command
        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            return new List<string>();
        }
        //A wrapped method to retrieve table creation statement for dump command
        //The default implementation of the DatabaseInterface is enough in this case of BigQuery driver
        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
        {
            return (new List<string>(), new List<string>());
        }
        //Generate a query which is used in Info button located in top right
        public string TableInfoQuery(SQLItem item)
        {
            return string.Format("SELECT ddl as create_statement FROM {0}.INFORMATION_SCHEMA.TABLES WHERE table_name={1};",
                    item.Schema.Backtick(),
                    item.Name.SingleQuote());
        }

        //Generate a dump command, we have 2 properties (DumpDatabaseHeader and DumpDatabaseFooter) here to add extra commands before and after the dump command, for example
        /**
        For MySQL:
        SET FOREIGN_KEY_CHECKS=0;         <-- this is a part of the extra command which is added before dump command (Header)
        /usr/bin/mysqldump --user=root --password=12345678 --host=127.0.0.1 --port=3306 --default-character-set=utf8 --compress --routines --triggers testdb >/path/to/backup.sql 2>&1
        SET FOREIGN_KEY_CHECKS=1;         <-- this is a part of the extra command which is added after dump command (Footer)
        */

        public string DumpDatabaseHeader()
        {
            return "";
        }
        public string DumpDatabaseFooter()
        {
            return "";
        }

        //Generate a restore command
        //For example: For MySQL driver, the restore command would be: "/usr/bin/mysql --user=root --password=12345678 --host=127.0.0.1 --port=3306 --default-character-set=utf8 testdb < /path/to/restore.sql"
        //Use CommandBuilder class to create parameters for the restore command, please check the example code in MySQL driver
        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }
        //Generate a backup command
        //For example: For MySQL driver, the restore command would be: "/usr/bin/mysqldump --user=root --password=12345678 --host=127.0.0.1 --port=3306 --default-character-set=utf8 testdb > /path/to/backup.sql"
        //Use CommandBuilder class to create parameters for the backup command, please check the example code in MySQL driver
        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        //Return a string which is displayed in Tab => Advanced to display the database version
        private string LoadVersion()
        {
            return "BigQuery";
        }

        //Load the list of databases after connecting to the server, as the _connection variable is available, we can call this function
        //Else we can try creating 1 connection if the _connection is null
        //After retrieving all databases, close the connection in Clean() function if necessary
        public List<SQLDatabase> LoadDatabases()
        {
            if (AvailableConnection() is BQConnection conn)
            {
                return conn.Pt?.ListDatasets().Select(o => new SQLDatabase(o.Reference.DatasetId)).ToList() ?? new List<SQLDatabase>();
            }

            return new List<SQLDatabase>();
        }
        //Load the list of schemas after connecting to the server, as the _connection variable is available, we can call this function
        //Else we can try creating 1 connection if the _connection is null
        //After retrieving all databases, close the connection in Clean() function if necessary
        //The schemaName parameter is the current value of schema combobox, you can use this value to prepare some queries to automatically select the correct schema
        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {

            //In case the database doest not support schema, the tableName and schemaName attribute in SQLItem are the same
            //As a result, the schema combobox is disabled in UI and this function is never called after connecting to the DB
            return new List<string>() { database };
        }


        //Helper functions
        private string TableListingQuery(string schema)
        {
            // The oid is "dataset.table", so items in different datasets with the same table name
            // get distinct ids. Column positions 0 to 3 are read by index in LoadTables, so the
            // select order must not change.
            return string.Format("SELECT CONCAT(table_schema,\".\",table_name) AS oid,table_schema,table_name,table_type, FROM {0}.`INFORMATION_SCHEMA`.`TABLES`;", schema.Backtick());
        }

        public string FunctionListingQuery(string schema)
        {
            // LoadItems reads these columns by the aliases function_name and function_schema.
            return string.Format("SELECT routine_name as function_name, routine_schema as function_schema FROM {0}.`INFORMATION_SCHEMA`.`ROUTINES`;", schema.Backtick());
        }


        //Generate a query which is used to fetch ALL data of the item and then display in Data tab
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return string.Format("SELECT * FROM {0};", this.NameForQuery(item));
        }
        //Generate a query which is used to fetch data of the item and then display in Data tab
        //Normally, this query is in paging consepct which allows user to browse the data page by page
        //Limit indicates the max number of rows which the query should return
        //Offset indicates the number of rows which should be skipped from the result set before including rows into the result set
        public bool SupportPaging(SQLItem item) => true;


        //Generate a select query with ALL parameters (assume driver allows paging), we need to implement the paging version only
        //The default implementation is OK if the database supports Offset pagination
        //You can edit this function to return new QueryParams instance containing custom parameters, such as mssqlRowCountQuery, env and envRange
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            // columns is a list of columns which are displayed currently, if it's empty, then the app is in First Load Mode
            var columnsRaw = new List<string>() { "*" };
            // An empty or null column list is the first load, which falls back to SELECT *.
            if (columns != null && columns.Count > 0)
            {
                columnsRaw = columns;
            }

            // "*" must stay unquoted, because `*` would be read as a column named *. Every other
            // field is backticked.
            string columnsStr = string.Join(",", columnsRaw.Select(field => field != "*" ? field.Backtick() : field));

            //Generate some constant conditions which is useful to search and sort
            string conditionsForAll = string.Format("SELECT {0} FROM {1}", columnsStr, this.NameForQuery(item));

            //Add filter (WHERE conditions)
            if (!string.IsNullOrWhiteSpace(where))
            {
                // The filter text is appended as raw SQL, so the caller must pass a complete
                // condition without the WHERE keyword.
                conditionsForAll += " WHERE " + where;
            }

            //Add order by if orderBy is empty or contains Default flag (key is pressed)
            if (orderBy == "")
            {
                // The default sort applies only when no explicit orderBy is given. defaultOrderBy
                // 2 means no default sort, 0 sorts the key columns ascending, and any other value
                // sorts them DESC.
                if (item.Primary.Count > 0 && defaultOrderBy != 2)
                {
                    var sort = defaultOrderBy == 0 ? "" : " DESC";
                    var primaryOrderBy = item.Primary.Select(column => column.Backtick() + sort);
                    var primaryOrderByStr = string.Join(",", primaryOrderBy);

                    conditionsForAll += " ORDER BY " + primaryOrderByStr;
                }
            }
            else
            {
                conditionsForAll += " ORDER BY " + orderBy;
            }

            // A negative limit or offset leaves out that clause, and OFFSET is only added together
            // with LIMIT. For example, offset 100 with limit 50 gives "LIMIT 50 OFFSET 100", and
            // limit -1 with offset 0 gives neither clause.
            if (limit >= 0)
            {
                conditionsForAll += string.Format(" LIMIT {0}", limit);
            }
            if (limit >= 0 && offset >= 0)
            {
                conditionsForAll += string.Format(" OFFSET {0}", offset);
            }

            conditionsForAll += ";";

            return new QueryParams(conditionsForAll);
        }
        //Generate a query which is used to fetch table structure of the item and then display in Structure tab
        public string TableStructureQuery(SQLItem item)
        {
            switch (item.Type)
            {
                case "table":
                    // ARRAY and STRUCT types are both shown as RECORD. COLUMN_FIELD_PATHS has one
                    // row per nested field path, so a STRUCT column contributes a row for the
                    // column and one for each of its fields.
                    return string.Format("SELECT f.field_path as column_name, CASE WHEN f.data_type LIKE\"ARRAY%\"THEN'RECORD'WHEN f.data_type LIKE\"STRUCT%\"THEN'RECORD'ELSE f.data_type END AS data_type, c.collation_name, f.description FROM{0}.`INFORMATION_SCHEMA`.`COLUMNS`AS c JOIN{1}.`INFORMATION_SCHEMA`.`COLUMN_FIELD_PATHS`AS f ON c.table_name=f.table_name AND c.column_name=f.column_name WHERE c.table_name ={2};",
                        item.Schema.Backtick(), item.Schema.Backtick(), item.Name.SingleQuote());
                case "view":
                case "materializedview":
                    // Views only expose column names and types here.
                    return
                        string.Format("SELECT column_name,data_type FROM {0}.INFORMATION_SCHEMA.COLUMNS WHERE table_name={1};",
                        item.Schema.Backtick(),
                        item.Name.SingleQuote());

                default:
                    return "";
            }
        }
        //Generate a query which is used to fetch table index information of the item and then display in Structure tab
        public string TableIndexQuery(SQLItem item)
        {
            return "";
        }
        //Generate a query which is used to count number of rows of the item, the query result will be showed up at the bottom of Data tab
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            return "";
        }

        public string BeginTransaction()
        {
            return "";
        }
        public string RollBackTransaction()
        {
            return "";
        }
        public string CommitTransaction()
        {
            return "";
        }

        //Generate a query which is used to UPDATE row, in case the item is a table or materialized view
        //In case the item is a view, this function is not called, instead, the Update button will generate Execute Editor query of tab type Data 


        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            // The WHERE clause is built from the row's original raw values, while the SET part is
            // built from the edited values, so the row is found by what it held before the edit.
            List<ColumnInterface> primaryKeys = item.GetPrimaryKeys(row);

            List<string> valuesPart = new List<string>();
            foreach (var column in row.ColumnChanges(item))
            {
                var editedValue = row.EditedRaw(column.Index);
                var isHex = row.IsHex(column.Index);
                // A null edited value means the user set the cell to NULL, so the column is
                // assigned NULL rather than a quoted string.
                if (editedValue != null)
                {
                    if (isHex)
                    {
                        valuesPart.Add($"{column.Name.Backtick()} = X'{editedValue}'");
                    }
                    else if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(editedValue) || column.IsBool())
                    {
                        valuesPart.Add($"{column.Name.Backtick()} = {editedValue}");
                    }
                    else
                    {
                        valuesPart.Add($"{column.Name.Backtick()} = {editedValue.SingleQuote()}");
                    }
                }
                else
                {
                    valuesPart.Add($"{column.Name.Backtick()} = NULL");
                }
            }


            string updateQuery = $"UPDATE {NameForQuery(item)} SET ";
            // The SET list only holds columns that ColumnChanges reports as changed. The key list
            // is appended after " WHERE ".
            updateQuery += $"{string.Join(", ", valuesPart)} WHERE ";

            List<string> keysParts = new List<string>();
            foreach (var column in primaryKeys)
            {
                var isHex = row.IsHex(column.Index);
                var value = row.Raw(column.Index);

                // A null key must be matched with IS NULL, because "= NULL" never matches a row.
                if (value != null)
                {
                    if (isHex)
                    {
                        keysParts.Add($"{column.Name.Backtick()} = X'{value}'");
                    }
                    else if (column.IsNumeric() || column.IsBool())
                    {
                        keysParts.Add($"{column.Name.Backtick()} = {value}");
                    }
                    else
                    {
                        keysParts.Add($"{column.Name.Backtick()} = {value.SingleQuote()}");
                    }
                }
                else
                {
                    // Same rule as above: a key whose raw value is null is matched with IS NULL.
                    keysParts.Add($"{column.Name.Backtick()} IS NULL");
                }
            }

            updateQuery += $"{string.Join(" AND ", keysParts)};";

            return new List<string>() { updateQuery };
        }
        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }
        //Generate a query which is used to DELETE row(s)
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            // With no rows selected there is nothing to delete, and returning no statement avoids
            // a DELETE whose WHERE clause would be empty.
            if (rows.Count == 0)
            {
                return new List<string>();
            }

            var firstRow = rows[0];
            // The key columns are taken from the first row and applied to every row, so all rows
            // passed in must come from the same table layout.
            List<ColumnInterface> primaryKeys = item.GetPrimaryKeys(firstRow);

            List<string> valuesPart = new List<string>();

            foreach (var row in rows)
            {
                List<string> keysParts = new List<string>();
                foreach (var column in primaryKeys)
                {
                    var isHex = row.IsHex(column.Index);
                    var value = row.Raw(column.Index);
                    if (value != null)
                    {
                        if (isHex)
                        {
                            keysParts.Add($"{column.Name.Backtick()} = X'{value}'");
                        }
                        else if (column.IsNumeric() || column.IsBool())
                        {
                            keysParts.Add($"{column.Name.Backtick()} = {value}");
                        }
                        else
                        {
                            keysParts.Add($"{column.Name.Backtick()} = {value.SingleQuote()}");
                            continue;
                        }
                    }
                    else
                    {
                        keysParts.Add($"{column.Name.Backtick()} IS NULL");
                    }
                }

                string valuePart = $"({string.Join(" AND ", keysParts)})";
                valuesPart.Add(valuePart);
            }

            // Each row adds one parenthesised AND group, and the groups are joined with OR. For
            // example, rows with keys id 1 and 2 give WHERE (`id` = 1) OR (`id` = 2).
            string deleteQuery = $"DELETE FROM {NameForQuery(item)} WHERE {string.Join(" OR ", valuesPart)};";

            return new List<string>() { deleteQuery };
        }
        //Generate a query which is used to INSERT row
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            var cols = row.ColumnChanges(item);
            return this.InsertRowQuery(item, row, cols);
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> cols)
        {
            List<string> values = new List<string>();

            var virtualColumns = cols.FindAll(column => !item.CachedVirtualColumns.Contains(column.name)).ToList();

            foreach (var column in cols)
            {
                //Get constant first if any
                var constant = row.Constant(column.Index);

                // A constant is written verbatim, with no quoting, so a value the user marked as a
                // constant (for example an expression) reaches the SQL unchanged. It takes
                // precedence over the typed value.
                if (constant != null)
                {
                    values.Add(constant);
                    continue;
                }

                var value = row.LastRaw(column.Index);
                var hex = row.IsHex(column.Index);

                if (value == null)
                {
                    values.Add("NULL");
                    continue;
                }

                // An empty string in a bool or numeric column becomes NULL, because an empty
                // unquoted literal would break the statement and a quoted one would not match the
                // column type.
                if ((column.IsBool() || column.IsNumeric()) && value == "")
                {
                    values.Add("NULL");
                    continue;
                }

                if (hex)
                {
                    // A value already written as X'..' (checked case-insensitively, so "x'0A'"
                    // counts) is kept as it is, so it is not wrapped a second time into X'X'..''.
                    if (value.ToUpper().StartsWith("X'") && value.EndsWith("'"))
                    {
                        values.Add(value);
                        continue;
                    }

                    values.Add($"X{value.SingleQuote()}");
                }
                else if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(value) || column.IsBool())
                {
                    values.Add(value);
                }
                else
                {
                    values.Add(value.SingleQuote());
                }
            }

            // A single-row insert reuses the batching path with a one-tuple list, so at most one
            // statement comes back unless that one tuple exceeds the byte limit.
            return this.InsertRowsQuery(item, new List<List<string>>() { values }, cols, SQLOnDuplicate.ERROR);
        }

        //Generate a query which is used to INSERT rows
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            // Column names keep the order of the columns list, which must match the position of
            // each value inside every tuple.
            var columnsForQuery = columns.Select(e => DatabaseUtils.AddBacktickQuote(e.Name)).ToList();
            string sqlInsert = "INSERT";


            // Each inner list becomes one parenthesised tuple such as "(1, 'a')". The values are
            // already quoted and escaped by the caller and are joined as they are.
            var valuesForQuery = values.Select(e => $"({string.Join(", ", e)})");

            int currentByte = 0;
            List<string> results = new List<string>();
            var components = new List<string>();
            var tableName = NameForQuery(item);
            foreach (var q in valuesForQuery)
            {
                int qByte = System.Text.Encoding.UTF8.GetByteCount(q);
                // Rows are packed into one INSERT until adding the next tuple would push the batch
                // past 256000 UTF-8 bytes. For example, with three tuples of 100000 bytes each,
                // the first two make 200000, the third would make 300000, so the first two are
                // flushed and the third starts a new statement. The Count > 0 check means a single
                // tuple larger than the limit still goes out in a statement of its own, so an
                // INSERT with an empty VALUES list is never produced.
                if (currentByte + qByte > 256000 && components.Count > 0)
                {
                    //Add elements and restart
                    results.Add($"{sqlInsert} INTO {tableName} ({string.Join(", ", columnsForQuery)}) VALUES\n{string.Join(",\n", components)}");
                    // The byte counter restarts together with the list so that each batch is
                    // measured on its own.
                    components.Clear();
                    currentByte = 0;
                }

                components.Add(q);
                currentByte += qByte;
            }

            // Emits whatever is left after the loop. With an empty values list nothing is emitted,
            // so the result is an empty list rather than a bare INSERT.
            if (components.Count > 0)
            {
                //Add last query
                results.Add($"{sqlInsert} INTO {tableName} ({string.Join(", ", columnsForQuery)}) VALUES\n{string.Join(",\n", components)}");
            }

            return results;
        }
        //Generate a query which is used to TRUNCATE table
        public List<string> TruncateItemQuery(SQLItem item)
        {
            return new List<string>() { string.Format("TRUNCATE TABLE {0};", this.NameForQuery(item)) };
        }
        //Generate a query which is used to CREATE new table / view or other items
        public List<string> InsertItemQuery(SQLItem item)
        {
            if (item.Type == "view")
            {
                List<string> queries = new List<string>();
                queries.Add("CREATE VIEW " + item.Schema.AddBacktickQuote() + "." + item.LastName.AddBacktickQuote() + " AS " + item.LastCreationStatement);
                return queries;
            }

            if (item.Type == "function")
            {
                return new List<string>() { item.LastCreationStatement };
            }

            //table

            string query = "CREATE TABLE " + item.Schema.AddBacktickQuote() + "." + item.LastName.AddBacktickQuote() + " (";
            foreach (RowInterface row in item.WillInsertColumns)
            {
                string name = row.LastRaw("column_name");
                string dataType = row.LastRaw("data_type");
                string nullable = row.LastRaw("is_nullable");
                string defaultValue = row.LastRaw("column_default");

                if (name != null && dataType != null)
                {
                    query += string.Format("{0} {1}", name.Backtick(), dataType);
                    if (nullable == "NO")
                    {
                        query += " NOT NULL";
                    }

                    if (defaultValue != null)
                    {
                        query += string.Format(" DEFAULT {0}", defaultValue.SingleQuote());
                    }

                    query += ",";
                }

            }


            // Removes the comma left after the last column definition.
            query = query.TrimEnd(',');

            //Primary key
            if (item.LastPrimary != null && item.LastPrimary.Count > 0)
            {
                string primaryStr = item.LastPrimary.AddBacktickQuoteColumns();
                // All key columns go into a single PRIMARY KEY clause as one joined string.
                query += string.Format(", PRIMARY KEY ({0})", string.Join(", ", new string[] { primaryStr }));
            }
            query += ");";

            return new List<string>() { query };
        }
        //Generate a query which is used to delete item
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            if (ifExist)
            {
                return new List<string>() { string.Format("DROP {0} IF EXISTS {1};", item.GetTypeString(), this.NameForQuery(item)) };
            }

            return new List<string>() { string.Format("DROP {0} {1};", item.GetTypeString(), this.NameForQuery(item)) };
        }
        //Generate a query which is used to rename item
        public List<string> RenameItemQuery(SQLItem item)
        {
            return new List<string>() { string.Format("ALTER TABLE {0} RENAME TO {1};", this.NameForQuery(item), item.LastName.Backtick()) };
        }
        //Generate a query which is used to change table structure (due to delete, insert colunmn(s))
        public List<string> AlterItemQuery(SQLItem item)
        {
            List<string> queriesFinal = new List<string>();

            //Alter Table XXX has many actions with appended string ", " between the actions
            List<string> actions = new List<string>();
            foreach (var row in item.WillUpdateColumns)
            {
                if (row.WillDelete)
                {
                    actions.Add(this.AlterColumnDropColumnQuery(row));
                    continue;
                }

                //Check if column is modified
                List<string> modifyParams = row.AllColumns.Where(column => row.IsModified(column.Index)).Select(column => column.name).ToList();

                //If column is created from foreign key and the only modified param is foreign key -> exit the loop, default = nocheck = yes
                if (modifyParams.Count == 1 && modifyParams.Contains("foreign_key"))
                {
                    continue;
                }

                string columnString = modifyParams.Count > 0 ? this.AlterColumnQuery(item, row) : "";
                if (!string.IsNullOrEmpty(columnString))
                {
                    actions.Add(columnString);
                }
            }

            foreach (var row in item.WillInsertColumns)
            {
                string columnString = this.AlterColumnInsertColumnQuery(item, row);
                if (!string.IsNullOrEmpty(columnString))
                {
                    actions.Add(columnString);
                }
            }

            if (actions.Count > 0)
            {
                // All drops, changes and additions are sent as one ALTER TABLE with the actions
                // separated by ",\n". With no actions, no statement is returned.
                queriesFinal.Add(string.Format("ALTER TABLE {0}\n{1};", this.NameForQuery(item), string.Join(",\n", actions)));
            }


            return queriesFinal;
        }
        private string AlterColumnDropColumnQuery(RowInterface row)
        {
            var name = row.Raw("column_name");
            if (name != null)
            {
                return string.Format("DROP COLUMN {0}", name.Backtick());
            }

            return "";
        }
        private string AlterColumnQuery(SQLItem item, RowInterface row)
        {
            var name = row.Raw("column_name");
            if (name == null)
            {
                return "";
            }

            var oldName = row.LastRaw("column_name");
            if (oldName == null)
            {
                return "";
            }

            string datatype = row.LastRaw("data_type") ?? "unknown";
            string defaultOp = this.GetDefaultOp(row);

            string encoding;
            if (datatype.ToLower().Contains("char") || datatype.ToLower().Contains("text"))
            {
                encoding = this.GetEncoding(row);
            }
            else
            {
                encoding = "";
            }

            // BigQuery changes a column through ALTER COLUMN and RENAME COLUMN actions of the one
            // ALTER TABLE: the type and the description name the column as loaded, the rename comes last.
            var q = string.Join(",\n", new List<string> {
                row.IsModified("data_type") ? "ALTER COLUMN " + name.Backtick() + " SET DATA TYPE " + datatype : "",
                row.IsModified("description") ? "ALTER COLUMN " + name.Backtick() + " SET OPTIONS(description=" + (row.LastRaw("description") ?? "").DoubleQuote() + ")" : "",
                name != oldName ? "RENAME COLUMN " + name.Backtick() + " TO " + oldName.Backtick() : "" }.Where(e => e != ""));

            var extra = row.LastRaw("extra");
            if (extra != null && !string.IsNullOrEmpty(extra) && extra.ToLower() != "none" && extra.ToLower() != "default_generated")
            {
                q += " " + extra;
            }

            var comment = row.LastRaw("comment");
            if (comment != null && !string.IsNullOrEmpty(comment))
            {
                q += " COMMENT " + comment.AddSingleQuote();
            }

            if (row.IsModified("ordinal_position"))
            {
                var afterColumn = row.AfterColumn;
                if (afterColumn != null)
                {
                    if (string.IsNullOrEmpty(afterColumn))
                    {
                        q += " FIRST";
                    }
                    else
                    {

                        var colName = item.ResolveStructurePositionAfterColumn(afterColumn);
                        if (colName != null && colName.Length > 0)
                        {
                            q += " AFTER " + colName.Backtick();
                        }
                    }
                }
            }

            return q;
        }
        private string GetEncoding(RowInterface row)
        {
            string encoding = "";

            var charset = row.LastRaw("character_set");
            if (charset != null && !string.IsNullOrEmpty(charset))
            {
                encoding += " CHARACTER SET " + charset;
            }

            var collation = row.LastRaw("collation");
            if (collation != null && !string.IsNullOrEmpty(collation))
            {
                encoding += " COLLATE " + collation;
            }

            return encoding;
        }

        private string GetDefaultOp(RowInterface row)
        {
            string isNullable = "NULL";
            if (row.LastRaw("is_nullable") == "NO")
            {
                isNullable = "NOT NULL";
            }

            string defaultOp = null;

            bool shouldAddDefaultType = false;

            var constant = row.Constant("column_default");

            if (constant != null)
            {

                // A constant of "DEFAULT" or a blank one means no default value is emitted.
                if (constant.ToUpper() != "DEFAULT" && !string.IsNullOrWhiteSpace(constant))
                {
                    defaultOp = constant;
                }
            }
            else
            {
                var d = row.LastRaw("column_default");

                if (d != null)
                {
                    defaultOp = d;

                    var datatype = row.LastRaw("data_type")?.ToLower().Split('(').FirstOrDefault();
                    var firstChar = !string.IsNullOrWhiteSpace(d) && char.IsNumber(d.Trim()[0]);

                    //CURRENT_TIMESTAMP, CURRENT_DATE, CURRENT_TIME, ARRAY(), Array, RANDOM(), ...
                    if (datatype != null && new List<string>() { "date", "datetime", "time", "timestamp", "bit" }.Contains(datatype) && !firstChar)
                    {
                        shouldAddDefaultType = false;
                    }
                    else
                    {
                        shouldAddDefaultType = true;
                    }
                }
            }



            if (shouldAddDefaultType)
            {
                if (defaultOp != null)
                {
                    defaultOp = defaultOp.AddSingleQuote();
                }
            }

            if (defaultOp == null)
            {
                return isNullable;
            }

            // auto_increment is emitted as a column attribute, not as a DEFAULT value.
            if (defaultOp.ToLower() == "auto_increment")
            {
                return isNullable + " AUTO_INCREMENT";
            }

            // A NULL default on a NOT NULL column is dropped, since the two together cannot both
            // hold.
            if (defaultOp == "NULL" && isNullable == "NOT NULL")
            {
                return isNullable;
            }

            return isNullable + " DEFAULT " + defaultOp;
        }

        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            string name = row.EditedRaw("column_name") ?? "";
            string datatype = row.EditedRaw("data_type") ?? "unknown";
            string defaultValue = row.EditedRaw("column_default") ?? "";

            string addSingleQuoteDefaultValue = string.Format("ADD COLUMN {0} {1}", name.Backtick(), datatype);


            if (!string.IsNullOrEmpty(defaultValue))
            {
                // The type is cut at "(" so that a sized type such as TIMESTAMP(6) is compared by
                // its base name.
                string _datatype = datatype.ToLower().Split('(')[0];

                // Same rule as for changed columns: date, time and bit defaults stay unquoted
                // expressions, and other defaults are quoted.
                if (new List<string>() { "time", "date", "timestamp", "datetime", "bit" }.Contains(_datatype))
                {
                    addSingleQuoteDefaultValue += string.Format(" DEFAULT {0}", defaultValue);
                }
                else
                {
                    addSingleQuoteDefaultValue += string.Format(" DEFAULT {0}", defaultValue.SingleQuote());
                }
            }

            var isNullable = row.EditedRaw("is_nullable");
            // BigQuery's REQUIRED mode is written as NOT NULL.
            if (isNullable != null && isNullable.ToUpper() == "REQUIRED")
            {
                addSingleQuoteDefaultValue += " NOT NULL";
            }

            //Add collation
            var collation = row.EditedRaw("collation_name");
            if (collation != null && !string.IsNullOrWhiteSpace(collation))
            {
                addSingleQuoteDefaultValue += string.Format(" COLLATE {0}", collation.SingleQuote());
            }

            var description = row.EditedRaw("description");
            if (description != null && !string.IsNullOrWhiteSpace(description))
            {
                // The description goes in as a double-quoted string inside OPTIONS.
                addSingleQuoteDefaultValue += string.Format(" OPTIONS(description={0})", description.DoubleQuote());
            }

            return addSingleQuoteDefaultValue;
        }

        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            List<string> queries = new List<string>();
            // CREATE OR REPLACE swaps the view definition in one statement, keeping the view's
            // name.
            queries.Add("CREATE OR REPLACE VIEW " + NameForQuery(item) + " AS " + item.LastCreationStatement);

            return queries;
        }

        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            List<string> queries = new List<string>();

            //Function and procedure does not support changing API, delete the old item then insert a new one
            queries.Add("DROP " + item.Type.ToUpper() + " IF EXISTS " + item.Name.Backtick() + ";");
            queries.Add(item.LastCreationStatement);

            return queries;
        }

        //Whether the driver supports schema or not, this value will be involved in switch Schema combobox
        public bool HasSchema { get => false; }

        //Whether the driver supports functions or not, this value will be involved in listing functions
        public bool HasFunction { get => true; } //default = true

        //Whether the driver supports Sequence / Serial (auto-increment value) or not, this value will be involved in listing sequences
        public bool HasSequences { get => false; }

        //Whether the driver supports index or not, this value will be involved in listing indexes
        public bool HasIndex { get => false; }

        //Whether the table can have columns or not
        public bool HasTableColumn { get => true; } //default

        //Whether the driver supports process list or not, this value will be involved in listing processess in Process List tab
        public bool CanFilterProcessesInDatabase { get => false; }

        //Mostly used in MySQL, return the set of supported encodings by the database driver
        //You can return an empty lists if the driver does not support multiple encodings
        public List<Dictionary<string, string>> SupportedEncodings() => new List<Dictionary<string, string>>();

        //Change the connection encoding 
        private string Encoding = "";
        public string ChangeEncoding(string encoding)
        {
            //If the driver does not support encoding, just return empty string, the UI autohide the encoding popup
            return "";
        }
        //Making the encoding ready to use no matter the connection does not exist
        public string CurrentEncoding() => this.Encoding;

        //Whether the driver supports killing query or not, this value will be involved in Killing query in Process List tab
        public bool CanKillQuery { get => false; }
        //Generate the query which is used to list all queries (processess) in Process List tab, the result should include queryID, queryString, user, database, client IP, duration columns
        //Based on these values, the UI will display beautifully
        public List<string> ProcessListQuery(List<string> databases)
        {

            return new List<string>();
        }
        //Generate the query which is used to Kill process
        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            return new List<string>();
        }


        //Generate a query to COPY selected item in sidebar, this item is coming from database icon on toolbar
        public List<string> CloneItemQuery(SQLItem item)
        {
            if (item.WillCloneWithData)
            {
                // With data the whole source table is copied. LIMIT 0 copies only the column
                // layout, with no rows.
                return new List<string>() { String.Format("CREATE TABLE {0}.{1} AS SELECT * FROM {2};", item.Schema.Backtick(), item.WillCloneWithName.Backtick(), NameForQuery(item)) };
            }
            return new List<string>() { String.Format("CREATE TABLE {0}.{1} AS SELECT * FROM {2} LIMIT 0;", item.Schema.Backtick(), item.WillCloneWithName.Backtick(), NameForQuery(item)) };
        }

        //Generate a query which is used to fetch Foreign key information of the Item's table and then display in Relations tab
        public string TableForeignKeyQuery(SQLItem item)
        {
            return "";
        }
        //Parse the returned information of the table statement and find out the foreign key metadata
        public void LoadTableForeignKey(SQLItem item)
        {

        }

        //Whether the driver supports IGNORE when deleting key or not, if driver does not support, MelsaVel does a trick by using SET FOREIGN_KEY_CHECKS = 0; and then SET FOREIGN_KEY_CHECKS = 1;, check DatabaseUtils.ShouldDisableForeignKeyCheckOnDelete()
        public bool CanIgnoreForeignKeyOnDelete { get => false; }
        //Whether the driver supports CASCADE when deleting key or not
        public bool CanCascadeOnDelete { get => false; }
        //Whether the driver supports RESTART IDENTITY when truncating table or not
        public bool CanRestartIdentityOnTruncate { get => false; }
        //Whether the driver supports CASCADE when truncating table or not
        public bool CanCascadeOnTruncate { get => false; }
        //Whether the driver support SET FOREIGN_KEY_CHECKS = 0; and then SET FOREIGN_KEY_CHECKS = 1;, check DatabaseUtils.ShouldDisableForeignKeyCheckOnDelete()
        public bool ShouldDisableForeignKeyCheck { get => false; }

        //Whether the driver supports Create Table or not, this value will be involved in showing or hiding Create Table button
        public bool CanCreateTable { get => true; }
        //Whether the driver supports Create View or not, this value will be involved in showing or hiding Create View button
        public bool CanCreateView { get => true; }
        //Whether the driver supports Create Materialized View or not, this value will be involved in showing or hiding Create Materialized View button
        public bool CanCreateMaterializedView { get => false; }
        //Whether the driver supports Create Function or not, this value will be involved in showing or hiding Create Function button
        public bool CanCreateFunction { get => true; } //default

        //Some drivers (PostgreSQL, CockroachDB) do not support changing column position, they will need to delete the old item the insert a new one with the new position
        public bool AllowAlterColumnPosition { get => true; }

        //Whether the drivers support SQL command in export (except CSV format), this value will be involved in showing or hiding SQL command in Export Format list.
        public bool SupportSQLExportOptions { get => true; }

        //Whether the driver supports displaying number of rows returned (based on QuerySyntax type of the query result)
        public bool SupportLimitQueryRowsReturned { get => true; } //default

        //Whether the driver supports comment on table or not, this vaule will affect the table comment comment menu
        public bool AllowCommentOnTable { get => false; }

        //Whether the driver supports user manament or not
        public bool HasUserManagement { get => true; } //default

        //A list of supported version, from and to a specific version, driver and download url, type ("Directory", "Local File", ...)
        //The list is used to translate the current database version to database driver for Backup / Restore feature
        public Dictionary<string, string> VersionsSupported()
        {
            return new Dictionary<string, string>();
        }
        //Backup / Restore feature: A list of options in a backup command (will be shown in Settings of Backup Parameters popup window)
        public List<string> DumpDatabaseOptions()
        {
            return new List<string>();
        }
        //Backup / Restore feature: A list of default options in a backup command (the default selected options in the list above)
        public List<string> DumpDatabaseDefaultOptions()
        {
            return new List<string>();
        }
        //Whether the database driver supports backup and restore or not ?
        public bool SupportBackupAndRestore { get => true; }
        //Backup / Restore feature: A list of options in a restore command (will be shown in Settings of Restore Parameters popup window)
        public List<string> RestoreDatabaseOptions()
        {
            return new List<string>();
        }
        //Backup / Restore feature: A list of default options in a restore command (the default selected options in the list above)
        public List<string> RestoreDatabaseDefaultOptions()
        {
            return new List<string>();
        }


        //Generate a query which is used to drop foreign key, this feature is not implemented
        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            List<string> queries = new List<string>();
            return queries;
        }
        //Generate a query which is used to create foreign key, this feature is not implemented
        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            List<string> queries = new List<string>();
            return queries;
        }
        //Generate a query which is used to list ALL tables statistics of the selected database / schema in Stats tab
        public List<string> AllTableStatistics(string database, string schema)
        {
            List<string> queries = new List<string>();
            return queries;
        }
        //Generate a query which is used to find statistics of the selected item
        public List<string> TableStatistic(string database, SQLItem item)
        {
            List<string> queries = new List<string>();
            return queries;
        }
        //Generate a query which is used to list ALL tables in Overview tab
        public List<string> TableOverview(string database, string schema)
        {
            List<string> queries = new List<string>();
            return queries;
        }
        //Generate a query which is used to add comment on table, not implemented
        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            List<string> queries = new List<string>();

            return queries;
        }

        //Load metadata of the item
        public void LoadItemMetaData(SQLItem item)
        {
            LoadVirtualColumns(item);

            // MetaLoaded is set even when no connection was available and the columns were not
            // read, so the metadata is not loaded again.
            item.MetaLoaded = true;
        }
        //Sometimes, the column can be created as virtual, our driver has noting to do with the column but notify the app, the column is protected from any action
        private void LoadVirtualColumns(SQLItem item)
        {
            var conn = this._connection;

            if (conn == null)
            {
                return;
            }



            //Find out a list of readonly columns
            var structureQ = TableStructureQuery(item);
            var structureRes = conn.Execute(new QueryParams(structureQ));
            // The structure rows are cached on the item, where other code reads them.
            item.CachedStructure = structureRes.Rows;

                List<string> virtualColumns = new List<string>() {"VIRTUAL GENERATED", "STORED GENERATED" };

                // Columns are matched by their "extra" value, upper-cased, against the
                // generated-column markers. A missing value counts as an empty string and never
                // matches.
                item.CachedVirtualColumns = item.CachedStructure
                    .FindAll(column => virtualColumns.Contains((column.Raw("extra") ?? "").ToUpper()))
                    .Select(column => (column.Raw("column_name") ?? "")).ToList();
            

        }

        //Generate name for query based on Schema/table name and driver type
        private string NameForQuery(SQLItem item)
        {
            // Every table reference is written as `dataset`.`table`.
            return string.Format("{0}.{1}", item.Schema.Backtick(), item.Name.Backtick());
            
        }

        //Trigger feature is not implemented
        public bool HasTrigger { get => false; } //default
        public List<string> TableTriggerQuery(SQLItem item)
        {
            List<string> queries = new List<string>();
            return queries;
        }

        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            List<string> queries = new List<string>();
            return queries;
        }

        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            List<string> queries = new List<string>();
            return queries;
        }

        //Wheter the database driver supports more than 1 active database connections on the same server, it was created to prevent sending query to wrong database when executing query in multiple tabs
        public bool HasCrossDatabaseForeignKey => false;
           
        //Enable lazy item loading for table objects
        public bool HasLazyLoadItems => true;
    }
}
