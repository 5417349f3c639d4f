using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Loading what the session shows (databases, schemas, items, their metadata), the fetches of
    /// one item's structure, definition, indexes and counts, and the connection's startup scripts.
    /// Everything goes through the driver's live connection; with none, nothing is loaded and the
    /// fetches return an empty result.
    /// </summary>
    public partial class DatabaseService
    {
        /// <summary>
        /// Loads the databases, the schemas of the current database and the items of the current
        /// schema. A current schema the database no longer has gives way to its first schema.
        /// </summary>
        public void ReloadData()
        {
            var database = AvailableDatabase();
            if (database == null)
            {
                return;
            }

            LoadDatabases();
            // A driver without schemas gives the one its items carry (its database, or a fixed
            // name), which the sidebar's hidden schema list selects and its items are filtered by.
            Schemas = database.LoadSchemas(DatabaseName, connection.ShowSystemSchemas == 1) ?? new List<string>();
            if (Schemas.Count > 0 && !Schemas.Contains(SchemaName))
            {
                SchemaName = Schemas[0];
            }
            LoadItems(DatabaseName, SchemaName, connection.IsLazyLoadData());
        }

        /// <summary>
        /// The tables, functions and sequences of the schema become the session's lists; the
        /// driver lists the function and sequence sections the connection shows.
        /// </summary>
        public void LoadItems(string databaseName, string schemaName, bool lazyLoadItem)
        {
            var database = AvailableDatabase();
            var conn = database?.AvailableConnection();
            if (conn == null)
            {
                return;
            }

            database.EnableFunctionSection = HasFunctionSection();
            database.EnableSequenceSection = HasSequenceSection();
            var sections = database.LoadItems(conn, databaseName, schemaName, lazyLoadItem) ?? new List<SQLItemSection>();
            Tables = Section(sections, "Tables");
            Functions = Section(sections, "Functions");
            Sequences = Section(sections, "Sequences");
            OnItemsChanged();
        }

        private static List<SQLItem> Section(List<SQLItemSection> sections, string title)
        {
            return sections.FirstOrDefault(section => section.Title == title)?.Members ?? new List<SQLItem>();
        }

        /// <summary>The tables of another database or schema, leaving the session's lists as they are.</summary>
        public List<SQLItem> LoadTables(string databaseName, string schemaName)
        {
            var database = AvailableDatabase();
            var conn = database?.AvailableConnection();
            if (conn == null)
            {
                return new List<SQLItem>();
            }
            return database.LoadTables(conn, databaseName, schemaName, connection.IsLazyLoadData()) ?? new List<SQLItem>();
        }

        /// <summary>Primary and unique keys, foreign keys and the other metadata the driver keeps on the item.</summary>
        public void LoadTableMetaData(SQLItem item)
        {
            var database = AvailableDatabase();
            if (item == null || database?.AvailableConnection() == null)
            {
                return;
            }
            database.LoadItemMetaData(item);
        }

        /// <summary>
        /// Loads the metadata and the structure of several items in one round trip, when the
        /// driver writes its metadata as statements and the connection runs several at once; the
        /// structure result goes to <paramref name="applyStructure"/>. Returns the items left
        /// unloaded (all of them when the batch cannot run or fails), which the caller loads one
        /// by one.
        /// </summary>
        public List<SQLItem> LoadTablesMetaData(List<SQLItem> items, Action<SQLItem, QueryResultInterface> applyStructure)
        {
            var database = AvailableDatabase();
            if (database is not ItemMetaDataBatchInterface batch || database.AvailableConnection() is not MultipleStatementsInterface connection)
            {
                return new List<SQLItem>(items);
            }

            var unloaded = new List<SQLItem>();
            var batched = new List<SQLItem>();
            var statements = new List<ItemMetaDataStatement>();
            foreach (SQLItem item in items)
            {
                List<ItemMetaDataStatement> metadata = batch.ItemMetaDataStatements(item);
                if (metadata == null)
                {
                    unloaded.Add(item);
                    continue;
                }
                statements.AddRange(metadata);
                string structure = database.TableStructureQuery(item);
                if (!string.IsNullOrWhiteSpace(structure))
                {
                    statements.Add(new ItemMetaDataStatement(structure, result => applyStructure?.Invoke(item, result)));
                }
                batched.Add(item);
            }

            bool loaded = ItemMetaDataBatch.Run(connection, statements, out QueryParams query);
            ExecutionOwner?.ExecuteCb?.Invoke(query, null);
            if (!loaded)
            {
                unloaded.AddRange(batched);
                return unloaded;
            }
            foreach (SQLItem item in batched)
            {
                item.MetaLoaded = true;
            }
            return unloaded;
        }

        /// <summary>
        /// The item's columns. When the structure has a check column, the item's checks are
        /// fetched with it, so the structure can show each column's check.
        /// </summary>
        public QueryResultInterface FetchStructure(SQLItem item)
        {
            QueryResultInterface result = ExecuteItemQuery(database => database.TableStructureQuery(item), item);
            if (result?.Columns != null && result.Columns.Any(column => column.Name == "check"))
            {
                // The structure stands without its checks: a failed check read only leaves the
                // check column empty.
                try
                {
                    FetchChecks(item);
                }
                catch (Exception e)
                {
                    AppDelegate.LogFile("Could not read the checks of " + item?.Name + ": " + e.Message);
                }
            }
            return result;
        }

        public QueryResultInterface FetchIndex(SQLItem item)
        {
            return ExecuteItemQuery(database => database.TableIndexQuery(item), item);
        }

        public QueryResultInterface FetchItemDefinition(SQLItem item)
        {
            return ExecuteItemQuery(database => database.TableCreationQuery(item), item);
        }

        /// <summary>
        /// A view's definition: the body alone (create_statement) by the driver's own query where
        /// it has one, as its view update puts it after AS; otherwise read as any item's creation
        /// statement is.
        /// </summary>
        public QueryResultInterface FetchViewDefinition(SQLItem item)
        {
            if (AvailableDatabase() is ViewDefinitionInterface views)
            {
                return ExecuteItemQuery(database => views.ViewDefinitionQuery(item), item);
            }
            return FetchItemDefinition(item);
        }

        /// <summary>
        /// The statements that create the item in an export, written to be replayed on a fresh
        /// database: the creation statement first, then its constraints. The sequences and types
        /// the item uses are included unless <paramref name="includeConstraints"/> is false, when
        /// they were exported beforehand. A definition result fetched already (by
        /// FetchItemSequencesAndDefineTypes) is reused.
        /// </summary>
        public List<string> FetchItemCreationStatementsForExporting(SQLItem item, bool includeConstraints = true, Dictionary<string, QueryResultInterface> initialResponseMap = null)
        {
            var database = AvailableDatabase();
            if (item == null || database?.AvailableConnection() == null)
            {
                return new List<string>();
            }
            QueryResultInterface definition = null;
            initialResponseMap?.TryGetValue(ExportKey(item), out definition);
            definition ??= FetchItemDefinition(item);
            return database.TableCreationStatement(item, definition, true, includeConstraints) ?? new List<string>();
        }

        /// <summary>
        /// The sequences and defined types the items use, each once (sequences first), and the
        /// definition result of every item by its export key, for the creation statements that
        /// follow.
        /// </summary>
        public (List<string>, Dictionary<string, QueryResultInterface>) FetchItemSequencesAndDefineTypes(List<SQLItem> items)
        {
            var sequences = new List<string>();
            var types = new List<string>();
            var definitions = new Dictionary<string, QueryResultInterface>();
            var database = AvailableDatabase();
            if (database?.AvailableConnection() == null)
            {
                return (sequences, definitions);
            }
            foreach (SQLItem item in items ?? new List<SQLItem>())
            {
                if (item == null) continue;
                QueryResultInterface definition = FetchItemDefinition(item);
                definitions[ExportKey(item)] = definition;
                var (itemSequences, itemTypes) = database.TableSequenceAndDefineTypeStatements(item, definition);
                sequences.AddRange((itemSequences ?? new List<string>()).Where(statement => !sequences.Contains(statement)));
                types.AddRange((itemTypes ?? new List<string>()).Where(statement => !types.Contains(statement)));
            }
            return (sequences.Concat(types).ToList(), definitions);
        }

        private static string ExportKey(SQLItem item) => (item.Schema ?? "") + "." + item.Name;

        public QueryResultInterface CountRows(SQLItem item, bool estimate, string condition = "", bool allowFiltering = false)
        {
            return ExecuteItemQuery(database => database.CountRowsQuery(item, estimate, condition, allowFiltering), null);
        }

        /// <summary>Counts the item's rows on the server and keeps the count on the item.</summary>
        public void CountTable(SQLItem item)
        {
            QueryResultInterface result = CountRows(item, false);
            if (result?.Rows != null && result.Rows.Count > 0
                && long.TryParse(result.Rows[0].Raw(0), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long count))
            {
                item.EstimatedRowsCount = (int)Math.Min(count, int.MaxValue);
                item.TotalSize = count;
            }
        }

        public QueryResultInterface TableOverview(string schema)
        {
            return ExecuteItemQuery(database => string.Join("\n", database.TableOverview(DatabaseName, schema) ?? new List<string>()), null);
        }

        public QueryResultInterface AllTableStatistics(string schema)
        {
            return ExecuteItemQuery(database => string.Join("\n", database.AllTableStatistics(DatabaseName, schema) ?? new List<string>()), null);
        }

        /// <summary>
        /// Runs the query the driver writes for an item. A driver that has no such query (blank
        /// text) gets an empty result without a round trip.
        /// </summary>
        private QueryResultInterface ExecuteItemQuery(Func<DatabaseInterface, string> query, SQLItem item)
        {
            var database = AvailableDatabase();
            if (database?.AvailableConnection() == null)
            {
                return new EmptyQueryResult();
            }
            string text = query(database);
            if (string.IsNullOrWhiteSpace(text))
            {
                return new EmptyQueryResult();
            }
            return ExecuteQuery(new QueryParams(text, QueryType.Data, "", item, QuerySyntax.Command));
        }

        /// <summary>
        /// Runs the connection's startup SQL commands, one statement at a time, when the startup
        /// script decision lets them run. A failing command is shown and the rest still run.
        /// </summary>
        private void LoadStartUpCommands()
        {
            if (string.IsNullOrWhiteSpace(connection.StartupCommands) || !StartupScriptGate.Runs(connection, StartupScriptDecision))
            {
                return;
            }
            foreach (string command in GetSplitingQueries(connection.StartupCommands))
            {
                if (string.IsNullOrWhiteSpace(command))
                {
                    continue;
                }
                QueryResultInterface result = ExecuteQuery(new QueryParams(command));
                if (result.Status == 1)
                {
                    Alert.ShowInMain(result.Message, "Startup command error", new AlertOption { Owner = null });
                }
            }
        }

        /// <summary>
        /// Runs the connection's startup shell script before it connects, when the startup script
        /// decision lets it run. Its error output is shown; it does not stop the connection.
        /// </summary>
        private void LoadStartBashScript()
        {
            if (string.IsNullOrWhiteSpace(connection.StartupBashScript) || !StartupScriptGate.Runs(connection, StartupScriptDecision))
            {
                return;
            }
            string error;
            try
            {
                error = RunCommand(connection.StartupBashScript.Trim()).Item2;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            if (!string.IsNullOrWhiteSpace(error))
            {
                Alert.ShowInMain(error, "Bash script error", new AlertOption { Owner = null });
            }
        }

        /// <summary>
        /// Runs a command line through cmd.exe and waits for it: its standard output and its
        /// error output. Both streams are read at once so neither pipe can fill and block it.
        /// </summary>
        internal (string, string) RunCommand(string command)
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = $"/C {command}",
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                }
            };
            process.Start();
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            return (output.Result ?? "", error.Result ?? "");
        }
    }
}
