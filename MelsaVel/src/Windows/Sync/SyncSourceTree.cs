using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Windows.Sync
{
    /// <summary>The sync sidebar's source panel: the databases in the folder or file, each expandable into its tables, each tickable.</summary>
    internal sealed class SyncSourceTree : SyncDatabaseTree
    {
        // what the dots on a ticked database do, and their color
        public System.Action<SyncDatabaseNode, FrameworkElement> ShowOptions { get; set; }
        public System.Func<SyncDatabaseNode, Brush> OptionsColor { get; set; }

        // what each ticked database is ticked for, by name
        private Dictionary<string, SyncSourceChoice> choices = new Dictionary<string, SyncSourceChoice>();

        // the connection each database's tables were read over, by name
        private Dictionary<string, SyncDatabase> connections = new Dictionary<string, SyncDatabase>();

        // the dump files being read, by name
        private readonly Dictionary<string, SyncDumpFileReader> fileReaders = new Dictionary<string, SyncDumpFileReader>();

        public List<SyncDatabaseNode> Chosen => Databases.Where(node => choices.ContainsKey(node.Name)).ToList();

        // what one database is ticked for, or null when it is not ticked at all
        public SyncSourceChoice ChoiceOf(SyncDatabaseNode database)
        {
            return choices.TryGetValue(database.Name, out var choice) ? choice : null;
        }

        // the connection a database's tables were read over, or null
        public SyncDatabase ConnectionOf(SyncDatabaseNode database)
        {
            return connections.TryGetValue(database.Name, out var connection) ? connection : null;
        }

        // waiters on a connection read, by database
        private readonly Dictionary<string, List<System.Action<SyncDatabase, string>>> connectionWaiters = new Dictionary<string, List<System.Action<SyncDatabase, string>>>();

        // the connection a ticked database's tables are to be read over. Several callers can want it at once, and one read answers them all.
        public void ConnectionFor(SyncDatabaseNode database, System.Action<SyncDatabase, string> completion)
        {
            // A held connection alone is not enough: the database must also be loaded, since a
            // connection is stored before its tables are read.
            if (connections.TryGetValue(database.Name, out var connection) && database.State == SyncLoadState.Loaded)
            {
                completion(connection, "");
                return;
            }

            if (!connectionWaiters.TryGetValue(database.Name, out var waiters))
            {
                waiters = new List<System.Action<SyncDatabase, string>>();
                connectionWaiters[database.Name] = waiters;
            }
            // The waiter is queued before any early return, so a read already running answers it
            // through FinishWaiting.
            waiters.Add(completion);

            // loading already: this read answers it too
            if (database.State == SyncLoadState.Loading) return;

            // loaded, but the connection is gone, so it loads once more
            if (database.State == SyncLoadState.Loaded) database.State = SyncLoadState.Idle;
            Load(database, true);
        }

        private void FinishWaiting(string name, SyncDatabase connection, string message)
        {
            // The list is removed before the waiters are called, so a waiter that asks again
            // starts a new list instead of being called twice.
            if (!connectionWaiters.TryGetValue(name, out var waiters)) return;
            connectionWaiters.Remove(name);
            foreach (var waiter in waiters) waiter(connection, message);
        }

        /// <summary>Close every connection a lost source holds, then call <paramref name="then"/>. Guarded: the generation has not moved, the caller says the source is free, the connection is still the held one and its database is not loading.</summary>
        public void DropLost(System.Func<bool> isFree, System.Action then)
        {
            int generation = Generation;
            // The connections are copied first because the callbacks remove entries from the
            // dictionary while the loop is still going.
            var held = connections.ToList();
            if (held.Count == 0)
            {
                then();
                return;
            }

            // Worked example: three held connections start left at 3; then runs on the third
            // answer, not before.
            int left = held.Count;
            foreach (var pair in held)
            {
                string name = pair.Key;
                SyncDatabase connection = pair.Value;
                SyncMain.Then(SyncConnector.CheckLostAsync(connection, 10d), (isLost, _) =>
                {
                    // closed only when it really is lost, nothing has moved, it is still the held connection and its database is not being read
                    if (isLost && isFree() && generation == Generation && connections.TryGetValue(name, out var current) && ReferenceEquals(current, connection) &&
                        Databases.FirstOrDefault(node => node.Name == name)?.State != SyncLoadState.Loading)
                    {
                        connections.Remove(name);
                        connection.ShutDown();
                    }
                    // Every held connection counts down whether it was closed or not, so then runs
                    // exactly once, after the last check answers.
                    left--;
                    if (left == 0) then();
                });
            }
        }

        // a ticked database by name, or null
        public SyncDatabaseNode ChosenDatabase(string name)
        {
            return Chosen.FirstOrDefault(node => node.Name == name);
        }

        // ticks these tables of a database that is picked table by table; tables it does not have are passed over. Returns whether any was added.
        public bool Check(IEnumerable<SyncObjectName> tables, string name)
        {
            var database = ChosenDatabase(name);
            if (database == null || !choices.TryGetValue(name, out var choice)) return false;
            // A whole-database pick already includes every table, so nothing is added and false is
            // returned.
            if (choice.IsWholeDatabase) return false;

            var known = new HashSet<SyncObjectName>(database.Tables.Select(table => table.Name));
            int before = choice.Checked.Count;
            // Only names the database lists are ticked; the count before and after tells whether
            // any was new, so duplicates count as nothing added.
            foreach (var table in tables.Where(known.Contains)) choice.Checked.Add(table);

            RefreshCells();
            return choice.Checked.Count != before;
        }

        // views ticked along with a database picked table by table. Returns whether any was new.
        public bool AddViews(IEnumerable<SyncObjectName> views, string name)
        {
            if (!choices.TryGetValue(name, out var choice)) return false;
            if (choice.IsWholeDatabase) return false;

            bool added = false;
            foreach (var view in views.Where(view => !choice.AddedViews.Contains(view)))
            {
                choice.AddedViews.Add(view);
                added = true;
            }
            return added;
        }

        // ticks these dump files whole, by name; names that are not files are passed over
        public void Tick(IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                var file = Databases.FirstOrDefault(node => node.Name == name && node.File != null);
                if (file == null) continue;
                choices[name] = new SyncSourceChoice { IsWholeDatabase = true };
                LoadFile(file);
            }

            RefreshCells();
            Changed?.Invoke();
        }

        // a reset forgets every tick
        protected override void DidReset()
        {
            choices = new Dictionary<string, SyncSourceChoice>();
        }

        // every connection to a server shut down, every file read cancelled
        public override void CloseConnections()
        {
            foreach (SyncDatabase connection in connections.Values)
            {
                connection.ShutDown();
            }
            connections = new Dictionary<string, SyncDatabase>();

            // nothing holds a connection any more: every pending wait gets nothing, and nothing waits forever
            foreach (string name in connectionWaiters.Keys.ToList()) FinishWaiting(name, null, Localizer.Localized("Sync_cancelled"));

            foreach (var reader in fileReaders.Values) reader.Cancel();
            fileReaders.Clear();
        }

        // a source changed under the panel: what is shown stops being what the lists say. Returns whether anything was dropped, for the panel's empty-state repaint.
        protected override bool FilesDidChange()
        {
            var shown = new HashSet<string>(Databases.Select(node => node.Name));
            int before = choices.Count;
            // Ticks on databases no longer listed are dropped; before is compared with the new
            // count to report whether any went.
            choices = choices.Where(pair => shown.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);

            // Only idle ticked nodes are read again; loading or loaded ones are left alone, as
            // LoadFile would return early for them anyway.
            foreach (var node in Databases.Where(node => choices.ContainsKey(node.Name) && node.State == SyncLoadState.Idle))
            {
                // a read still running for it is cancelled before the file is read again
                if (fileReaders.TryGetValue(node.Name, out var reader))
                {
                    fileReaders.Remove(node.Name);
                    reader.Cancel();
                }
                LoadFile(node);
            }

            return choices.Count != before;
        }

        // -- the tree ------------------------------------------------------------------

        public override bool CanExpand(object item)
        {
            // Dump files never expand; only server databases and schemas do.
            if (item is SyncDatabaseNode node) return node.File == null;
            return item is SyncSchemaNode;
        }

        // expanding a database reads its tables
        protected override void WillExpand(object item)
        {
            if (item is SyncDatabaseNode node) Load(node, true);
        }

        // a loaded database opens its schemas too
        protected override void DidExpand(object item)
        {
            if (item is not SyncDatabaseNode node || node.State != SyncLoadState.Loaded) return;
            foreach (var schema in node.Children.OfType<SyncSchemaNode>()) ExpandItem(schema);
        }

        public override void Configure(SyncTreeRow row, object item)
        {
            if (item is SyncDatabaseNode file && file.File != null)
            {
                Brush name = SyncDumpFile.HasCommonExtension(file.Name) ? SyncColors.Text : SyncColors.Secondary;
                row.Show(file.Name, SyncColors.Image("FileIcon"), true, StateOf(file), IsEnabled, name, file.SizeText);
                row.CheckboxToolTip = Localizer.Localized("Sync_tick_file_tooltip");
                return;
            }

            if (item is SyncDatabaseNode database)
            {
                bool? state = StateOf(database);
                string symbol = null;
                System.Action<FrameworkElement> show = null;
                Brush dots = null;
                // The options dots appear for whole and partial picks alike, since only false
                // hides them.
                if (state != false)
                {
                    symbol = Localizer.Localized("Sync_options_dots");
                    show = button => ShowOptions?.Invoke(database, button);
                    dots = OptionsColor?.Invoke(database);
                }
                row.Show(database.Name, SyncColors.Database, true, state, IsEnabled, null, database.SizeText, null, false, symbol, show, dots);
                row.CheckboxToolTip = Localizer.Localized("Sync_tick_database_tooltip");
                return;
            }

            if (item is SyncSchemaNode schema)
            {
                row.Show(schema.Name, SyncColors.Schema, true, StateOf(schema), IsEnabled, null, "");
                row.CheckboxToolTip = null;
                return;
            }

            if (item is SyncTableNode table)
            {
                row.Show(table.Info.Name.Name, SyncColors.Image("TableIcon"), true, StateOf(table), IsEnabled, null, table.Database.SizeTextOf(table.Info.Name));
                row.CheckboxToolTip = table.Info.HasChildren ? Localizer.Localized("Sync_partitions_come_with_it") : null;
                return;
            }

            base.Configure(row, item);
        }

        // -- ticking -------------------------------------------------------------------

        // a tick is refused while the panel is disabled: the rows are repainted to undo the click
        public void Toggle(SyncTreeRow row)
        {
            // The checkbox has already flipped visually, so repainting restores the row to the
            // real tick state.
            if (!IsEnabled)
            {
                RefreshCells();
                return;
            }

            switch (row.Item)
            {
            case SyncDatabaseNode database:
                // A second click on a database ticked whole unticks it; a partial pick becomes a
                // whole one.
                if (choices.TryGetValue(database.Name, out var choice) && choice.IsWholeDatabase) choices.Remove(database.Name);
                else if (database.File != null)
                {
                    choices[database.Name] = new SyncSourceChoice { IsWholeDatabase = true };
                    LoadFile(database);
                }
                else
                {
                    choices[database.Name] = new SyncSourceChoice { IsWholeDatabase = true };
                    Load(database, true);
                }
                break;
            case SyncSchemaNode schema:
                Tick(schema.Tables.Select(table => table.Info.Name), schema.Database, StateOf(schema) != true);
                break;
            case SyncTableNode table:
                Tick(new[] { table.Info.Name }, table.Database, StateOf(table) != true);
                break;
            }

            RefreshCells();
            Changed?.Invoke();
        }

        // the names, ticked or unticked in one database
        private void Tick(IEnumerable<SyncObjectName> names, SyncDatabaseNode database, bool on)
        {
            if (!choices.TryGetValue(database.Name, out var choice))
            {
                // nothing of the database is ticked, so there is nothing to untick
                if (!on) return;
                choice = new SyncSourceChoice();
            }

            // the whole database turns into its explicit tables
            if (choice.IsWholeDatabase)
            {
                choice.IsWholeDatabase = false;
                choice.Checked = new HashSet<SyncObjectName>(database.Tables.Select(table => table.Name));
            }

            foreach (var name in names)
            {
                if (on) choice.Checked.Add(name); else choice.Checked.Remove(name);
            }

            // views added with the former pick are forgotten
            choice.AddedViews = new List<SyncObjectName>();

            // When the last table is unticked the database drops out of the choices, which shows
            // it as unticked rather than as an empty partial pick.
            if (choice.Checked.Count == 0) choices.Remove(database.Name);
            else choices[database.Name] = choice;
        }

        private bool? StateOf(object item)
        {
            if (item is SyncDatabaseNode database)
            {
                if (!choices.TryGetValue(database.Name, out var choice)) return false;
                // A table-by-table pick shows as the indeterminate state, null, on the database
                // row.
                return choice.IsWholeDatabase ? true : (bool?)null;
            }

            if (item is SyncSchemaNode schema)
            {
                if (!choices.TryGetValue(schema.Database.Name, out var choice)) return false;
                if (choice.IsWholeDatabase) return true;
                int count = schema.Tables.Count(table => choice.Checked.Contains(table.Info.Name));
                if (count == 0) return false;
                // A schema shows true only when every one of its tables is ticked; for example 2
                // of 5 gives null, 0 gives false.
                return count == schema.Tables.Count ? (bool?)true : null;
            }

            if (item is SyncTableNode table)
            {
                if (!choices.TryGetValue(table.Database.Name, out var choice)) return false;
                return choice.IsWholeDatabase || choice.Checked.Contains(table.Info.Name);
            }

            return false;
        }

        // -- reading -------------------------------------------------------------------

        // a dump is opened, not queried
        private void LoadFile(SyncDatabaseNode database)
        {
            var file = database.File;
            if (file == null) return;
            if (database.State == SyncLoadState.Loading || database.State == SyncLoadState.Loaded) return;

            database.State = SyncLoadState.Loading;

            var reader = new SyncDumpFileReader();
            fileReaders[database.Name] = reader;

            int generation = Generation;
            SyncMain.Then(reader.Read(file.Path, false), (facts, _) =>
            {
                // A result is ignored when the panel was reset since the read started or a newer
                // reader replaced this one, so a stale read never overwrites fresher facts.
                if (generation != Generation || !fileReaders.TryGetValue(database.Name, out var current) || !ReferenceEquals(current, reader)) return;
                fileReaders.Remove(database.Name);

                // a read that brought back nothing leaves the file failed, so it can be read again
                if (facts == null)
                {
                    database.Relations = null;
                    database.State = SyncLoadState.Failed;
                    if (choices.ContainsKey(database.Name)) Loaded?.Invoke();
                    return;
                }

                // a dump that lists its relations is loaded; one that does not gets a note instead
                if (facts.Relations is List<SyncObjectName> relations)
                {
                    database.Relations = new HashSet<SyncObjectName>(relations);
                    // Archive schemas are kept only for SQL-format dumps; other formats get null.
                    database.ArchiveSchemas = facts.Format.Kind == SyncDumpFormat.FormatKind.SqlText ? new HashSet<string>(facts.Schemas.Select(schema => schema.Name)) : null;
                    database.State = SyncLoadState.Loaded;
                    database.Note = null;
                }
                else
                {
                    database.Relations = null;
                    database.State = SyncLoadState.Failed;
                    database.Note = facts.Format.Kind == SyncDumpFormat.FormatKind.SqlText ? Localizer.Localized("Sync_tables_read_when_planned") : Localizer.Localized("Sync_not_a_dump_sync_restores");
                }

                // a ticked database tells the panel it has been read
                if (choices.ContainsKey(database.Name)) Loaded?.Invoke();
            });
        }

        // the read runs behind the item and the panel notices when it finishes
        private void Load(SyncDatabaseNode database, bool reloads)
        {
            if (database.File != null)
            {
                LoadFile(database);
                return;
            }
            // a database being loaded is waited for, not read again
            if (database.State == SyncLoadState.Loading || database.State == SyncLoadState.Loaded) return;

            database.State = SyncLoadState.Loading;
            database.Children = new List<object> { new SyncMessageNode(Localizer.Localized("Sync_loading")) };
            if (reloads) ReloadItem(database);

            // a connection already held is read over again
            if (connections.TryGetValue(database.Name, out var held))
            {
                Read(database, held);
                return;
            }

            Connect(database.Name, (connection, error) =>
            {
                if (connection == null)
                {
                    Log?.Invoke(string.Format(Localizer.Localized("Sync_couldnt_connect_to"), Label(database), error));
                    Fail(database, error, false);
                    return;
                }

                // The connection is stored before its tables are read, so a failed read can find
                // and shut it in Fail.
                connections[database.Name] = connection;
                Read(database, connection);
            });
        }

        private void Read(SyncDatabaseNode database, SyncDatabase connection)
        {
            // Without a known engine nothing is read, and the database stays in its loading state.
            if (Engine is not SyncEngine engine) return;

            int generation = Generation;
            SyncMain.Then(SyncInspector.ListTables(connection, engine, database.Name), (tables, error) =>
            {
                // Results from before a reset are dropped, so rows of a newer tree are never
                // overwritten.
                if (generation != Generation) return;
                if (tables == null)
                {
                    Fail(database, error?.Message ?? "", true);
                    return;
                }

                SyncMain.Then(SyncInspector.ListRelations(connection, engine, database.Name), (relations, failure) =>
                {
                    if (generation != Generation) return;
                    if (relations == null)
                    {
                        Fail(database, failure?.Message ?? "", true);
                        return;
                    }

                    Show(tables, relations, database);

                    // sizes are only a note beside the tables, so they are read apart
                    ReadTableSizes(database, connection, engine);
                });
            });
        }

        /// <summary>Read the table sizes of these databases, the ones whose tables are read already and whose connection is still held.</summary>
        public void ReadTableSizes(IEnumerable<string> names)
        {
            if (Engine is not SyncEngine engine) return;

            var wanted = new HashSet<string>(names);
            foreach (var database in Databases.Where(node => node.State == SyncLoadState.Loaded && wanted.Contains(node.Name)))
            {
                if (connections.TryGetValue(database.Name, out var connection)) ReadTableSizes(database, connection, engine);
            }
        }

        // one database's table sizes, read over the connection its tables were read over. When none come back, the rows stay as they are.
        private void ReadTableSizes(SyncDatabaseNode database, SyncDatabase connection, SyncEngine engine)
        {
            int generation = Generation;
            SyncMain.Then(SyncInspector.TableSizes(connection, engine, database.Name), (read, _) =>
            {
                // A failed size read leaves the existing sizes and rows untouched.
                if (generation != Generation || read == null) return;
                database.TableSizes = read;
                RefreshCells();
            });
        }

        private void Fail(SyncDatabaseNode database, string message, bool logs)
        {
            database.State = SyncLoadState.Failed;
            database.Children = new List<object> { new SyncMessageNode(message) };
            if (logs) Log?.Invoke(string.Format(Localizer.Localized("Sync_couldnt_list_tables"), Label(database), message));

            // the database is not usable as listed: let go of the connection it held, and let it be asked again
            if (connections.TryGetValue(database.Name, out var connection))
            {
                connections.Remove(database.Name);
                connection.ShutDown();
            }

            ReloadItem(database);

            // a ticked database tells the panel it has been read, even when the read failed
            if (choices.ContainsKey(database.Name)) Loaded?.Invoke();

            // Waiters get a null connection with the error message, so none waits forever after a
            // failure.
            FinishWaiting(database.Name, null, message);
        }

        // the tables, sorted by name, become the database's rows
        private void Show(List<SyncTableInfo> tables, HashSet<SyncObjectName> relations, SyncDatabaseNode database)
        {
            database.Tables = tables.OrderBy(table => table.Name).ToList();
            database.Relations = relations;
            database.State = SyncLoadState.Loaded;
            database.Children = ChildrenOf(database);
            ReloadItem(database);

            // the list was rebuilt while open: its schemas open again
            if (IsItemExpanded(database)) DidExpand(database);

            // the database was ticked while it was read: the panel is told right away
            if (choices.ContainsKey(database.Name)) Loaded?.Invoke();

            // The connection handed to waiters is looked up again, since it may have been dropped
            // during the read.
            FinishWaiting(database.Name, connections.TryGetValue(database.Name, out var connection) ? connection : null, "");
        }

        // a database's contents: PostgreSQL's tables grouped under their schemas, every other engine's listed flat
        private List<object> ChildrenOf(SyncDatabaseNode database)
        {
            if (database.Tables.Count == 0) return new List<object> { new SyncMessageNode(Localizer.Localized("Sync_no_tables")) };

            var nodes = database.Tables.Select(info => new SyncTableNode(info, database)).ToList();
            if (Engine != SyncEngine.PostgreSQL)
            {
                return nodes.Cast<object>().ToList();
            }

            var schemas = new List<SyncSchemaNode>();
            foreach (var node in nodes)
            {
                // This grouping relies on the tables being sorted by name in Show, so each
                // schema's tables are adjacent; unsorted input would split one schema into several
                // nodes.
                if (schemas.Count > 0 && schemas[schemas.Count - 1].Name == node.Info.Name.Schema)
                {
                    schemas[schemas.Count - 1].Tables.Add(node);
                    continue;
                }
                schemas.Add(new SyncSchemaNode(node.Info.Name.Schema, new List<SyncTableNode> { node }, database));
            }
            return schemas.Cast<object>().ToList();
        }
    }
}
