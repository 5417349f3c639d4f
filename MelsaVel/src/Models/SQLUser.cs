/*
 * Holds one database user for editing and fills it from catalog rows: ParseMSData reads a
 * mysql.user row, ParseMSPrivileges reads that user's mysql.db rows into Db and DbEdited, and
 * ParsePGData reads a pg_user row. Privilege and limit cells go through Flag or Number, so text
 * becomes a bool or an int, and a cell that is missing or doesn't parse becomes false or 0. Each
 * result then goes through SQLUserValue.Load, so an edit made before a reload survives it. A user
 * first read with listOnly can later be read in full in place, and its Name and Host are loaded
 * again without losing edits. Only WillDelete and IsSelected raise PropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// A database user (MySQL/MariaDB account or PostgreSQL role) in the user manager: each
    /// setting holds the server's value beside the edited one, and the per-database privileges
    /// are kept as loaded (Db) and as edited (DbEdited), keyed by database.
    /// </summary>
    public class SQLUser : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised after the backing field is set, so a handler reading the property sees the new
        /// value. It fires even when the value is set to what it already was.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Both come from the User and Host cells in ParseMSData; ParsePGData fills Name only, so a
        /// PostgreSQL role keeps Host as "" unless something else loaded it.
        /// </summary>
        public SQLUserValue<string> Name { get; } = new SQLUserValue<string>("");
        public SQLUserValue<string> Host { get; } = new SQLUserValue<string>("");
        /// <summary>Empty unless a new password is typed; the server's password is never read.</summary>
        public SQLUserValue<string> Password { get; } = new SQLUserValue<string>("");
        /// <summary>
        /// The DatabaseAndTable, Replication and Admin flags up to CreateTablespace are read only
        /// from mysql.user by ParseMSData.
        /// </summary>
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableSelect { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableInsert { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableUpdate { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableDelete { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableReferences { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableCreate { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableDrop { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableAlter { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableIndex { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesDatabaseAndTableTrigger { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesReplicationClient { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesReplicationSlave { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesReplicationCreateView { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesReplicationShowView { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesReplicationCreateRoutine { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesReplicationAlterRoutine { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesReplicationExecute { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminReload { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminShutdown { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminFile { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminProcess { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminSuper { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminCreateTempTable { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminLockTable { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminShowDatabases { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminCreateUsers { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminGrant { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminEvent { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminCreateTablespace { get; } = new SQLUserValue<bool>(false);
        /// <summary>
        /// These last four Admin flags, from CreateDatabase on, are read only by ParsePGData from
        /// pg_user.
        /// </summary>
        public SQLUserValue<bool> GlobalPrivilegesAdminCreateDatabase { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminSuperuser { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminReplicate { get; } = new SQLUserValue<bool>(false);
        public SQLUserValue<bool> GlobalPrivilegesAdminByPass { get; } = new SQLUserValue<bool>(false);
        /// <summary>
        /// Loaded through Number, so a null, non-numeric or out-of-range cell gives 0.
        /// </summary>
        public SQLUserValue<int> ResourceMaxUpdates { get; } = new SQLUserValue<int>(0);
        public SQLUserValue<int> ResourceMaxConnections { get; } = new SQLUserValue<int>(0);
        public SQLUserValue<int> ResourceMaxQuestions { get; } = new SQLUserValue<int>(0);

        /// <summary>
        /// Maps a database name to its privilege names as last read. Keys use the default ordinal,
        /// case-sensitive string comparison, so "Shop" and "shop" are separate entries.
        /// </summary>
        public Dictionary<string, List<string>> Db { get; set; } = new Dictionary<string, List<string>>();
        /// <summary>
        /// ParseMSPrivileges adds a database's list here only when the key is absent, so an edited
        /// list survives a reload. The lists it adds are copies, so changing one doesn't change the
        /// matching list in Db.
        /// </summary>
        public Dictionary<string, List<string>> DbEdited { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Unlike WillDelete and IsSelected, setting this raises no PropertyChanged.
        /// </summary>
        public bool WillCreate { get; set; }
        private bool willDelete;
        public bool WillDelete
        {
            get => willDelete;
            set { willDelete = value; OnPropertyChanged(nameof(WillDelete)); }
        }
        /// <summary>Whether the user's details were read (or it is new), so its edits can be saved.</summary>
        public bool IsLoaded { get; set; }
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        /// <summary>
        /// Trims and upper-cases the cell before comparing. " y " becomes "Y" and gives true; "N",
        /// "f" and "0" give false. A null cell stays null through the ?. chain and so gives false.
        /// </summary>
        private static bool Flag(RowInterface row, string column)
        {
            var value = row.Raw(column)?.Trim().ToUpperInvariant();
            return value == "Y" || value == "T" || value == "TRUE" || value == "1";
        }

        /// <summary>
        /// Parses with the invariant culture and integer style, which allows surrounding spaces and
        /// a sign but no group separators. "100" gives 100 and " -5 " gives -5. Null, "1,000",
        /// "abc" or a value past int.MaxValue make TryParse fail and give 0.
        /// </summary>
        private static int Number(RowInterface row, string column)
        {
            return int.TryParse(row.Raw(column), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }

        /// <summary>
        /// Reads a row of mysql.user. For the user list (listOnly) only the account name and host
        /// are taken; otherwise every global privilege and resource limit too, and the user counts
        /// as loaded. Edits already made are kept.
        /// </summary>
        public void ParseMSData(RowInterface row, bool listOnly)
        {
            // A null User or Host cell loads as "" rather than null.
            Name.Load(row.Raw("User") ?? "");
            Host.Load(row.Raw("Host") ?? "");
            // A list-only read stops before IsLoaded is set, so a user read only for the list
            // doesn't count as loaded.
            if (listOnly) return;
            // Each Load keeps a value already edited. For example, if Select was edited to true
            // while the server had false, a reload that still says false leaves EditedValue true
            // and Value false. A reload that says true leaves both true, so the setting is no
            // longer modified.
            GlobalPrivilegesDatabaseAndTableSelect.Load(Flag(row, "Select_priv"));
            GlobalPrivilegesDatabaseAndTableInsert.Load(Flag(row, "Insert_priv"));
            GlobalPrivilegesDatabaseAndTableUpdate.Load(Flag(row, "Update_priv"));
            GlobalPrivilegesDatabaseAndTableDelete.Load(Flag(row, "Delete_priv"));
            GlobalPrivilegesDatabaseAndTableReferences.Load(Flag(row, "References_priv"));
            GlobalPrivilegesDatabaseAndTableCreate.Load(Flag(row, "Create_priv"));
            GlobalPrivilegesDatabaseAndTableDrop.Load(Flag(row, "Drop_priv"));
            GlobalPrivilegesDatabaseAndTableAlter.Load(Flag(row, "Alter_priv"));
            GlobalPrivilegesDatabaseAndTableIndex.Load(Flag(row, "Index_priv"));
            GlobalPrivilegesDatabaseAndTableTrigger.Load(Flag(row, "Trigger_priv"));
            GlobalPrivilegesReplicationClient.Load(Flag(row, "Repl_client_priv"));
            GlobalPrivilegesReplicationSlave.Load(Flag(row, "Repl_slave_priv"));
            GlobalPrivilegesReplicationCreateView.Load(Flag(row, "Create_view_priv"));
            GlobalPrivilegesReplicationShowView.Load(Flag(row, "Show_view_priv"));
            GlobalPrivilegesReplicationCreateRoutine.Load(Flag(row, "Create_routine_priv"));
            GlobalPrivilegesReplicationAlterRoutine.Load(Flag(row, "Alter_routine_priv"));
            GlobalPrivilegesReplicationExecute.Load(Flag(row, "Execute_priv"));
            GlobalPrivilegesAdminReload.Load(Flag(row, "Reload_priv"));
            GlobalPrivilegesAdminShutdown.Load(Flag(row, "Shutdown_priv"));
            GlobalPrivilegesAdminFile.Load(Flag(row, "File_priv"));
            GlobalPrivilegesAdminProcess.Load(Flag(row, "Process_priv"));
            GlobalPrivilegesAdminSuper.Load(Flag(row, "Super_priv"));
            GlobalPrivilegesAdminCreateTempTable.Load(Flag(row, "Create_tmp_table_priv"));
            GlobalPrivilegesAdminLockTable.Load(Flag(row, "Lock_tables_priv"));
            GlobalPrivilegesAdminShowDatabases.Load(Flag(row, "Show_db_priv"));
            GlobalPrivilegesAdminCreateUsers.Load(Flag(row, "Create_user_priv"));
            GlobalPrivilegesAdminGrant.Load(Flag(row, "Grant_priv"));
            GlobalPrivilegesAdminEvent.Load(Flag(row, "Event_priv"));
            GlobalPrivilegesAdminCreateTablespace.Load(Flag(row, "Create_tablespace_priv"));
            ResourceMaxUpdates.Load(Number(row, "max_updates"));
            ResourceMaxConnections.Load(Number(row, "max_connections"));
            ResourceMaxQuestions.Load(Number(row, "max_questions"));
            // Set last, after every global column and limit has been loaded.
            IsLoaded = true;
        }

        /// <summary>
        /// Reads the user's rows of mysql.db: for each database, the privileges it has there (as
        /// SHOW PRIVILEGES names them, in lower case). The edited lists start as copies, and an
        /// edit already made to a database is kept.
        /// </summary>
        public void ParseMSPrivileges(List<RowInterface> rows)
        {
            // Rows with no Db cell are skipped. If a database appears in two rows, Db takes the
            // later row but DbEdited keeps the list from the first. Databases absent from these
            // rows keep any entries left by earlier calls.
            foreach (var row in rows)
            {
                var db = row.Raw("Db");
                if (db == null) continue;
                // Names come out in DbPrivilegeColumns order, whatever the row's column order. A
                // row with Select_priv and Insert_priv set to 'Y' and the rest 'N' gives
                // ["select", "insert"].
                var privileges = DbPrivilegeColumns.Where(pair => Flag(row, pair.Key)).Select(pair => pair.Value).ToList();
                Db[db] = privileges;
                // An existing DbEdited entry is left alone, so an edit made before this reload is
                // not overwritten by the server's list.
                if (!DbEdited.ContainsKey(db))
                {
                    // ToList makes a separate list, so editing DbEdited leaves the list in Db as
                    // it was read.
                    DbEdited[db] = privileges.ToList();
                }
            }
        }

        /// <summary>
        /// A list of pairs, so iteration keeps this order and fixes the order of names in every Db
        /// and DbEdited list. Grant_priv maps to the two-word name "grant option".
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> DbPrivilegeColumns = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("Select_priv", "select"),
            new KeyValuePair<string, string>("Insert_priv", "insert"),
            new KeyValuePair<string, string>("Update_priv", "update"),
            new KeyValuePair<string, string>("Delete_priv", "delete"),
            new KeyValuePair<string, string>("Create_priv", "create"),
            new KeyValuePair<string, string>("Drop_priv", "drop"),
            new KeyValuePair<string, string>("Grant_priv", "grant option"),
            new KeyValuePair<string, string>("References_priv", "references"),
            new KeyValuePair<string, string>("Index_priv", "index"),
            new KeyValuePair<string, string>("Alter_priv", "alter"),
            new KeyValuePair<string, string>("Create_tmp_table_priv", "create temporary tables"),
            new KeyValuePair<string, string>("Lock_tables_priv", "lock tables"),
            new KeyValuePair<string, string>("Create_view_priv", "create view"),
            new KeyValuePair<string, string>("Show_view_priv", "show view"),
            new KeyValuePair<string, string>("Create_routine_priv", "create routine"),
            new KeyValuePair<string, string>("Alter_routine_priv", "alter routine"),
            new KeyValuePair<string, string>("Execute_priv", "execute"),
            new KeyValuePair<string, string>("Event_priv", "event"),
            new KeyValuePair<string, string>("Trigger_priv", "trigger"),
        };

        /// <summary>Reads a row of pg_catalog.pg_user: the role name and its role attributes.</summary>
        public void ParsePGData(RowInterface row)
        {
            // Unlike ParseMSData, this has no list-only mode; it reads the role name and its four
            // attributes in one pass.
            Name.Load(row.Raw("usename") ?? "");
            GlobalPrivilegesAdminCreateDatabase.Load(Flag(row, "usecreatedb"));
            GlobalPrivilegesAdminSuperuser.Load(Flag(row, "usesuper"));
            GlobalPrivilegesAdminReplicate.Load(Flag(row, "userepl"));
            GlobalPrivilegesAdminByPass.Load(Flag(row, "usebypassrls"));
            // Set on every call, since every column this method reads has been loaded by this
            // point.
            IsLoaded = true;
        }
    }
}
