/*
 * Stores audit entries in a SQLite database through direct native calls, and reads, counts, prunes
 * and clears them through one shared instance. Each public method takes the gate lock and opens
 * the database on first use through EnsureDatabase. It then runs its prepared statement and takes
 * the pending change count before leaving the lock, and raises DidChange that many times outside
 * it. Statements that change rows bump that count through PostDidChange, so observers hear of
 * changes only after the lock is released. Failures are reported through MelsaVel.Notice and
 * become false, zero or an empty or partial list; the one exception reaching callers is a null
 * entry passed to AddEntry.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaVel.Source.MCP
{
    public sealed class MCPAuditLogStorage
    {
        // MARK: - Shared

        private static readonly Lazy<MCPAuditLogStorage> shared = new Lazy<MCPAuditLogStorage>(
            () => new MCPAuditLogStorage(),
            System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Created once on first access; ExecutionAndPublication makes racing threads share a
        /// single instance, and the private constructor leaves this property as the only way to get
        /// one.
        /// </summary>
        public static MCPAuditLogStorage Shared => shared.Value;

        // MARK: - Change notification

        public static event EventHandler DidChange;

        /// <summary>
        /// Number of row-changing statements since the last TakePendingNotifications; read and
        /// reset only while holding gate, then replayed as DidChange events after the lock is
        /// released.
        /// </summary>
        private int pendingChangeNotifications;
        /// <summary>
        /// Serializes every public operation, since the single SQLite handle and its prepared
        /// statements are used from whichever thread calls in.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Native connection handle; zero until SetupDatabase succeeds, and while zero Prepare
        /// returns no statement, so operations quietly yield nothing.
        /// </summary>
        private nint db = IntPtr.Zero;

        private MCPAuditLogStorage()
        {
        }

        /// <summary>
        /// Column order shared by the SELECT built in PrepareQuery, the fixed indices in ParseEntry
        /// and the names in ParseRow; reordering it shifts all three.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> AuditEntryColumns => auditEntryColumns;

        // MARK: - Public API

        public bool AddEntry(AuditEntry entry)
        {
            // Any failure after this check is caught below and reported as false.
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            bool result = false;
            int changes;
            lock (gate)
            {
                try
                {
                    // The first successful open also prunes entries older than RetentionDays,
                    // which can itself post change notifications taken by this same call.
                    EnsureDatabase();
                    // INSERT OR REPLACE means an entry whose Id is already stored overwrites that
                    // row instead of failing.
                    result = InsertEntry(entry);
                }
                catch (Exception ex)
                {
                    MelsaVel.Notice("Audit insert failed: " + ex.Message);
                    result = false;
                }

                // Taken inside the lock so the count belongs to this call; the events fire after
                // the lock is released, so handlers run without holding gate and other threads are
                // not blocked while they run.
                changes = TakePendingNotifications();
            }

            RaiseDidChange(changes);
            return result;
        }

        /// <summary>
        /// Returns entries newest first, filtered by each non-null argument; rows that ParseEntry
        /// cannot turn into an AuditEntry are skipped, so the list can be shorter than limit even
        /// when more rows match.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<AuditEntry> Query(
            AuditCategory? category = default,
            Guid? tokenId = default,
            DateTime? since = default,
            int limit = 500)
        {
            var results = new System.Collections.Generic.List<AuditEntry>();

            int changes;
            lock (gate)
            {
                try
                {
                    EnsureDatabase();
                    // Zero means the database is not open or preparation failed; the message is
                    // passed in so the two query methods report distinctly.
                    var statement = PrepareQuery(category, tokenId, since, limit, "Failed to prepare audit query statement");

                    if (statement != IntPtr.Zero)
                    {
                        try
                        {
                            // Steps until SQLite stops yielding rows; an error code ends the loop
                            // the same way SQLITE_DONE does, keeping whatever was read so far.
                            while (Native.sqlite3_step(statement) == SQLITE_ROW)
                            {
                                var entry = ParseEntry(statement);
                                if (entry != null)
                                {
                                    results.Add(entry);
                                }
                            }
                        }
                        finally
                        {
                            // Finalized even when parsing throws, so no prepared statement
                            // outlives this call.
                            Native.sqlite3_finalize(statement);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Entries collected before the error are kept and returned.
                    MelsaVel.Notice("Audit query failed: " + ex.Message);
                }

                changes = TakePendingNotifications();
            }

            RaiseDidChange(changes);
            return results;
        }

        /// <summary>
        /// Same filters and order as Query, but each row is kept as column name and text pairs
        /// without validation, so rows Query would skip still appear here.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<MCPAuditLogRow> QueryRows(
            AuditCategory? category = default,
            Guid? tokenId = default,
            DateTime? since = default,
            int limit = 500)
        {
            var rows = new System.Collections.Generic.List<MCPAuditLogRow>();

            int changes;
            lock (gate)
            {
                try
                {
                    EnsureDatabase();
                    var statement = PrepareQuery(category, tokenId, since, limit, "Failed to prepare audit row query statement");

                    if (statement != IntPtr.Zero)
                    {
                        try
                        {
                            while (Native.sqlite3_step(statement) == SQLITE_ROW)
                            {
                                // NULL columns become null values and every other column its
                                // SQLite text form, including the REAL timestamp.
                                rows.Add(ParseRow(statement));
                            }
                        }
                        finally
                        {
                            Native.sqlite3_finalize(statement);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MelsaVel.Notice("Audit row query failed: " + ex.Message);
                }

                changes = TakePendingNotifications();
            }

            RaiseDidChange(changes);
            return rows;
        }

        /// <summary>
        /// Counts all stored rows with no filter; 0 also stands for an unopened database or a
        /// failure.
        /// </summary>
        public int Count()
        {
            int count = 0;
            int changes;

            lock (gate)
            {
                try
                {
                    EnsureDatabase();
                    var statement = Prepare("SELECT COUNT(*) FROM audit_entries;");
                    if (statement != IntPtr.Zero)
                    {
                        try
                        {
                            // COUNT(*) yields a single row whenever the statement runs.
                            if (Native.sqlite3_step(statement) == SQLITE_ROW)
                            {
                                count = Native.sqlite3_column_int(statement, 0);
                            }
                        }
                        finally
                        {
                            Native.sqlite3_finalize(statement);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MelsaVel.Notice("Audit count failed: " + ex.Message);
                    count = 0;
                }

                changes = TakePendingNotifications();
            }

            RaiseDidChange(changes);
            return count;
        }

        /// <summary>
        /// Deletes entries older than the given number of days and returns how many were removed;
        /// zero or negative days deletes nothing.
        /// </summary>
        public int Prune(int olderThanDays)
        {
            int changes;
            int pruned = 0;

            lock (gate)
            {
                try
                {
                    EnsureDatabase();
                    pruned = PruneOpenedDatabase(olderThanDays);
                }
                catch (Exception ex)
                {
                    MelsaVel.Notice("Audit prune failed: " + ex.Message);
                    pruned = 0;
                }

                changes = TakePendingNotifications();
            }

            RaiseDidChange(changes);
            return pruned;
        }

        /// <summary>
        /// Deletes every entry and returns the number removed, or 0 when the table was empty or a
        /// step failed.
        /// </summary>
        public int Clear()
        {
            int cleared = 0;
            int changes;

            lock (gate)
            {
                try
                {
                    EnsureDatabase();
                    var statement = Prepare("DELETE FROM audit_entries;");
                    if (statement != IntPtr.Zero)
                    {
                        try
                        {
                            // sqlite3_changes is read only after the DELETE completes, since it
                            // reports the rows changed by the last finished statement on this
                            // connection.
                            if (Native.sqlite3_step(statement) == SQLITE_DONE)
                            {
                                var deleted = Native.sqlite3_changes(db);
                                if (deleted > 0)
                                {
                                    // One notification for the whole delete, not one per row.
                                    PostDidChange();
                                }
                                cleared = deleted;
                            }
                        }
                        finally
                        {
                            Native.sqlite3_finalize(statement);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MelsaVel.Notice("Audit clear failed: " + ex.Message);
                    cleared = 0;
                }

                changes = TakePendingNotifications();
            }

            RaiseDidChange(changes);
            return cleared;
        }

        // MARK: - DB setup

        private void EnsureDatabase()
        {
            // Already open: later calls neither reopen nor prune again.
            if (db != IntPtr.Zero)
            {
                return;
            }

            // If opening fails, db stays zero and the next public call tries again.
            SetupDatabase();
            if (db != IntPtr.Zero)
            {
                // Retention runs once per successful open; with RetentionDays 90, anything stamped
                // more than 7,776,000 seconds before now is removed.
                PruneOpenedDatabase(RetentionDays);
            }
        }

        private void SetupDatabase()
        {
            // Without a home path nothing is opened and db stays zero.
            var home = global::MelsaVel.Libraries.Constants.HomePath;
            if (string.IsNullOrEmpty(home))
            {
                MelsaVel.Notice("Unable to access MCP support directory");
                return;
            }

            var directory = System.IO.Path.Combine(home, "MCP");
            try
            {
                // Creates the MCP folder and any missing parents; an existing folder is not an
                // error.
                System.IO.Directory.CreateDirectory(directory);
            }
            catch
            {
                // Ignore; SQLite open will surface failures.
            }

            var path = System.IO.Path.Combine(directory, "mcp-audit.db");
            nint openedDb = IntPtr.Zero;
            int result;

            try
            {
                // The path goes in as zero-terminated UTF-8 because sqlite3_open reads a C string.
                result = Native.sqlite3_open(NullTerminatedUtf8(path), out openedDb);
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Error opening MCP audit database: " + ex.Message);
                db = IntPtr.Zero;
                return;
            }

            if (result != SQLITE_OK)
            {
                MelsaVel.Notice("Error opening MCP audit database");
                // SQLite can hand back a handle even when opening fails, and that handle still has
                // to be closed.
                if (openedDb != IntPtr.Zero)
                {
                    Native.sqlite3_close_v2(openedDb);
                }
                db = IntPtr.Zero;
                return;
            }

            db = openedDb;
            // Statements wait up to BusyTimeoutMilliseconds for a lock held by another connection
            // before failing with a busy result.
            Native.sqlite3_busy_timeout(db, BusyTimeoutMilliseconds);
            Execute("PRAGMA journal_mode=WAL;");
            Execute("PRAGMA synchronous=NORMAL;");

            // IF NOT EXISTS lets this run on every open without touching existing rows.
            CreateTables();
        }

        private void CreateTables()
        {
            // timestamp holds REAL Unix seconds from ToUnixSeconds so filters and ordering compare
            // numbers; ids are stored as the text MCPUuid.Format produces.
            const string schema = "CREATE TABLE IF NOT EXISTS audit_entries (\n"
                + "    id TEXT PRIMARY KEY,\n"
                + "    timestamp REAL NOT NULL,\n"
                + "    category TEXT NOT NULL,\n"
                + "    token_id TEXT,\n"
                + "    token_name TEXT,\n"
                + "    token_prefix TEXT,\n"
                + "    client_address TEXT,\n"
                + "    connection_id TEXT,\n"
                + "    action TEXT NOT NULL,\n"
                + "    status TEXT NOT NULL,\n"
                + "    query TEXT,\n"
                + "    raw TEXT\n"
                + ");";
            Execute(schema);
            // Serves ORDER BY timestamp DESC in queries and the timestamp < ? range used when
            // pruning.
            Execute("CREATE INDEX IF NOT EXISTS idx_audit_timestamp ON audit_entries(timestamp DESC);");
            // Matches the token_id filter combined with newest-first ordering.
            Execute("CREATE INDEX IF NOT EXISTS idx_audit_token ON audit_entries(token_id, timestamp DESC);");
        }

        /// <summary>
        /// Steps once and discards the result code, so it suits only statements that need no
        /// bindings and return no rows.
        /// </summary>
        private void Execute(string sql)
        {
            var statement = Prepare(sql);
            if (statement == IntPtr.Zero)
            {
                return;
            }

            try
            {
                Native.sqlite3_step(statement);
            }
            finally
            {
                Native.sqlite3_finalize(statement);
            }
        }

        /// <summary>
        /// Compiles sql against the open connection; returns zero for a closed connection or a
        /// compile error, and callers must finalize any nonzero result.
        /// </summary>
        private nint Prepare(string sql)
        {
            if (db == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            nint statement;
            // Length -1 tells SQLite to read up to the zero byte added by NullTerminatedUtf8.
            var result = Native.sqlite3_prepare_v2(db, NullTerminatedUtf8(sql), -1, out statement, IntPtr.Zero);
            if (result != SQLITE_OK)
            {
                // Any handle that comes back alongside an error is finalized so none leaks.
                if (statement != IntPtr.Zero)
                {
                    Native.sqlite3_finalize(statement);
                }
                return IntPtr.Zero;
            }

            return statement;
        }

        /// <summary>
        /// Binds all twelve columns in auditEntryColumns order and reports success only when the
        /// step ends with SQLITE_DONE.
        /// </summary>
        private bool InsertEntry(AuditEntry entry)
        {
            const string sql = "INSERT OR REPLACE INTO audit_entries\n"
                + "    (id, timestamp, category, token_id, token_name, token_prefix, client_address, connection_id, action, status, query, raw)\n"
                + "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);";

            var statement = Prepare(sql);
            if (statement == IntPtr.Zero)
            {
                MelsaVel.Notice("Failed to prepare audit insert statement");
                return false;
            }

            try
            {
                BindText(statement, 1, MCPUuid.Format(entry.Id));
                // Stored as fractional Unix seconds; a Local timestamp is converted to UTC first.
                Native.sqlite3_bind_double(statement, 2, ToUnixSeconds(entry.Timestamp));
                BindText(statement, 3, AuditEnumExtensions.RawValue(entry.Category));
                // Missing optional ids are bound as SQL NULL through BindText's null branch, not
                // as empty text.
                BindText(statement, 4, entry.TokenId.HasValue ? MCPUuid.Format(entry.TokenId.Value) : null);
                BindText(statement, 5, entry.TokenName);
                BindText(statement, 6, entry.TokenPrefix);
                BindText(statement, 7, entry.ClientAddress);
                BindText(statement, 8, entry.ConnectionId.HasValue ? MCPUuid.Format(entry.ConnectionId.Value) : null);
                BindText(statement, 9, entry.Action);
                BindText(statement, 10, entry.Status);
                BindText(statement, 11, entry.Query);
                BindText(statement, 12, entry.Raw);

                var success = Native.sqlite3_step(statement) == SQLITE_DONE;
                if (success)
                {
                    // Counted only on success, so a failed insert raises no DidChange.
                    PostDidChange();
                }

                return success;
            }
            finally
            {
                Native.sqlite3_finalize(statement);
            }
        }

        /// <summary>
        /// Builds a SELECT whose WHERE clauses appear in the fixed order category, token, since,
        /// followed by the LIMIT placeholder; BindQueryFilters must bind in this same order.
        /// </summary>
        private nint PrepareQuery(
            AuditCategory? category,
            Guid? tokenId,
            DateTime? since,
            int limit,
            string failureMessage)
        {
            var clauses = new System.Collections.Generic.List<string>();
            if (category.HasValue)
            {
                clauses.Add("category = ?");
            }
            if (tokenId.HasValue)
            {
                clauses.Add("token_id = ?");
            }
            if (since.HasValue)
            {
                clauses.Add("timestamp >= ?");
            }

            var sql = "SELECT " + string.Join(", ", auditEntryColumns) + "\nFROM audit_entries";
            if (clauses.Count > 0)
            {
                sql += " WHERE " + string.Join(" AND ", clauses);
            }
            // Newest first; SQLite treats a negative LIMIT as no limit.
            sql += " ORDER BY timestamp DESC LIMIT ?;";

            var statement = Prepare(sql);
            if (statement == IntPtr.Zero)
            {
                MelsaVel.Notice(failureMessage);
                return IntPtr.Zero;
            }

            try
            {
                BindQueryFilters(statement, category, tokenId, since, limit);
            }
            catch
            {
                // The caller never receives this handle when binding throws, so it is finalized
                // here before the exception moves on.
                Native.sqlite3_finalize(statement);
                throw;
            }

            return statement;
        }

        private void BindQueryFilters(
            nint statement,
            AuditCategory? category,
            Guid? tokenId,
            DateTime? since,
            int limit)
        {
            // Placeholders are numbered from 1 and only present filters take one; with category
            // and since set and no token, category binds to 1, since to 2 and limit to 3.
            var parameterIndex = 1;

            if (category.HasValue)
            {
                BindText(statement, parameterIndex, AuditEnumExtensions.RawValue(category.Value));
                parameterIndex += 1;
            }
            if (tokenId.HasValue)
            {
                BindText(statement, parameterIndex, MCPUuid.Format(tokenId.Value));
                parameterIndex += 1;
            }
            if (since.HasValue)
            {
                Native.sqlite3_bind_double(statement, parameterIndex, ToUnixSeconds(since.Value));
                parameterIndex += 1;
            }
            Native.sqlite3_bind_int(statement, parameterIndex, limit);
        }

        private int PruneOpenedDatabase(int days)
        {
            // Non-positive retention turns pruning off rather than deleting everything.
            if (days <= 0)
            {
                return 0;
            }

            // Cutoff in Unix seconds; 30 days gives now minus 2,592,000, and the double constant
            // keeps the product out of int range limits.
            var cutoff = ToUnixSeconds(DateTime.UtcNow) - days * 86400.0;
            var statement = Prepare("DELETE FROM audit_entries WHERE timestamp < ?;");
            if (statement == IntPtr.Zero)
            {
                return 0;
            }

            try
            {
                Native.sqlite3_bind_double(statement, 1, cutoff);
                // A failed step reports zero deleted and posts no notification.
                if (Native.sqlite3_step(statement) != SQLITE_DONE)
                {
                    return 0;
                }

                var deleted = Native.sqlite3_changes(db);
                if (deleted > 0)
                {
                    PostDidChange();
                }
                return deleted;
            }
            finally
            {
                Native.sqlite3_finalize(statement);
            }
        }

        // MARK: - Row parsing

        private static MCPAuditLogRow ParseRow(nint statement)
        {
            // One value per column, in auditEntryColumns order.
            var values = new System.Collections.Generic.List<MCPAuditLogColumnValue>(auditEntryColumns.Count);
            for (int index = 0; index < auditEntryColumns.Count; index++)
            {
                var name = auditEntryColumns[index];
                // NULL is detected by column type so it stays distinct from empty text.
                var value = Native.sqlite3_column_type(statement, index) == SQLITE_NULL
                    ? null
                    : ColumnText(statement, index);
                values.Add(new MCPAuditLogColumnValue(name, value));
            }

            return new MCPAuditLogRow(values);
        }

        private static AuditEntry ParseEntry(nint statement)
        {
            // Reads the fixed indices of auditEntryColumns; returns null when id, category, action
            // or status is missing or unreadable, and Query then skips the row.
            if (statement == IntPtr.Zero)
            {
                return null;
            }

            var idString = ColumnText(statement, 0);
            Guid id;
            // The id must parse through MCPUuid.TryParse; a row with a malformed id is dropped.
            if (idString == null || !MCPUuid.TryParse(idString, out id))
            {
                return null;
            }

            var categoryString = ColumnText(statement, 2);
            // A category string that yields no value drops the row.
            var category = AuditEnumExtensions.ParseAuditCategory(categoryString);
            if (!category.HasValue)
            {
                return null;
            }

            var action = ColumnText(statement, 8);
            if (action == null)
            {
                return null;
            }

            var statusString = ColumnText(statement, 9);
            if (statusString == null)
            {
                return null;
            }

            // Read as a double and turned back into a UTC DateTime, clamped to DateTime's range.
            var timestamp = FromUnixSeconds(Native.sqlite3_column_double(statement, 1));
            var tokenId = MCPUuid.Parse(ColumnText(statement, 3));
            var tokenName = ColumnText(statement, 4);
            var tokenPrefix = ColumnText(statement, 5);
            var clientAddress = ColumnText(statement, 6);
            var connectionId = MCPUuid.Parse(ColumnText(statement, 7));
            var query = ColumnText(statement, 10);
            var raw = ColumnText(statement, 11);

            return new AuditEntry(
                id,
                timestamp,
                category.Value,
                tokenId,
                tokenName,
                tokenPrefix,
                clientAddress,
                connectionId,
                action,
                statusString,
                query,
                raw);
        }

        // MARK: - Change notifications

        private void PostDidChange()
        {
            // Called only inside the lock; each call becomes one DidChange event when the current
            // public call finishes.
            pendingChangeNotifications += 1;
        }

        /// <summary>
        /// Reads and resets under gate, so each notification is raised by exactly one call.
        /// </summary>
        private int TakePendingNotifications()
        {
            var count = pendingChangeNotifications;
            pendingChangeNotifications = 0;
            return count;
        }

        /// <summary>
        /// Raises the static event count times with a null sender; an insert during a first open
        /// that also pruned rows gives count 2 and two rounds of events.
        /// </summary>
        private static void RaiseDidChange(int count)
        {
            for (int index = 0; index < count; index++)
            {
                // Read again each round, so subscribers removed by a handler are not called in
                // later rounds.
                var handler = DidChange;
                if (handler == null)
                {
                    return;
                }

                // Each subscriber runs in its own try block, so one throwing handler stops neither
                // the others nor later rounds.
                foreach (var subscriber in handler.GetInvocationList())
                {
                    try
                    {
                        ((EventHandler)subscriber).Invoke(null, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        MelsaVel.Notice("Audit log change observer failed: " + ex.Message);
                    }
                }
            }
        }

        // MARK: - SQLite helpers

        private static byte[] NullTerminatedUtf8(string value)
        {
            // The array is zero-filled and one byte longer than the encoded text, so its last byte
            // is the terminator SQLite needs; abc gives four bytes ending in zero.
            var bytes = new byte[System.Text.Encoding.UTF8.GetByteCount(value) + 1];
            System.Text.Encoding.UTF8.GetBytes(value, 0, value.Length, bytes, 0);
            return bytes;
        }

        private static void BindText(nint statement, int index, string value)
        {
            // Null binds SQL NULL; any other value, including empty text, binds as zero-terminated
            // UTF-8.
            if (value == null)
            {
                Native.sqlite3_bind_null(statement, index);
                return;
            }

            // SQLITE_TRANSIENT makes SQLite copy the bytes during the call, since the managed
            // array may move or be collected afterwards.
            Native.sqlite3_bind_text(
                statement,
                index,
                NullTerminatedUtf8(value),
                -1,
                SQLITE_TRANSIENT);
        }

        /// <summary>
        /// Null for a NULL column, empty string for zero-length text, otherwise the UTF-8 decoded
        /// value.
        /// </summary>
        private static string ColumnText(nint statement, int index)
        {
            var pointer = Native.sqlite3_column_text(statement, index);
            if (pointer == IntPtr.Zero)
            {
                return null;
            }

            // The byte count is fetched after the text pointer, the order in which SQLite's count
            // matches that text.
            var count = Native.sqlite3_column_bytes(statement, index);
            if (count <= 0)
            {
                return "";
            }

            var bytes = new byte[count];
            Marshal.Copy(pointer, bytes, 0, count);

            // Strip terminating null if present
            var terminator = Array.IndexOf(bytes, (byte)0);
            // Decoding stops at the first zero byte, so text with an embedded zero is cut short
            // there.
            return System.Text.Encoding.UTF8.GetString(bytes, 0, terminator >= 0 ? terminator : count);
        }

        /// <summary>
        /// Local values are converted to UTC, Utc and Unspecified are used unchanged; a value one
        /// day after UnixEpoch is 864,000,000,000 ticks divided by 10,000,000, giving 86400.0.
        /// </summary>
        private static double ToUnixSeconds(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Local
                ? value.ToUniversalTime()
                : value;
            return (utc.Ticks - UnixEpoch.Ticks) / (double)TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Inverse of ToUnixSeconds; NaN maps to UnixEpoch and out-of-range values clamp to
        /// DateTime.MinValue or MaxValue instead of throwing.
        /// </summary>
        private static DateTime FromUnixSeconds(double seconds)
        {
            if (double.IsNaN(seconds))
            {
                return UnixEpoch;
            }

            var ticks = seconds * TimeSpan.TicksPerSecond;
            // Bounds are tick offsets from the epoch so they compare directly with ticks;
            // infinities fall into these clamps too.
            double minTicks = DateTime.MinValue.Ticks - UnixEpoch.Ticks;
            double maxTicks = DateTime.MaxValue.Ticks - UnixEpoch.Ticks;

            if (ticks <= minTicks)
            {
                return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            }

            if (ticks >= maxTicks)
            {
                return DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            }

            // Rounds to the nearest tick; 1.5 seconds becomes 15,000,000 ticks after the epoch.
            return new DateTime(UnixEpoch.Ticks + (long)Math.Round(ticks), DateTimeKind.Utc);
        }

        // MARK: - Native

        private static class Native
        {
            /// <summary>
            /// Cdecl entry points; text goes in as zero-terminated UTF-8 byte arrays and connection
            /// and statement handles as nint.
            /// </summary>
            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_open(byte[] fileName, out nint db);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_close_v2(nint db);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_busy_timeout(nint db, int milliseconds);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_prepare_v2(
                nint db,
                byte[] sql,
                int length,
                out nint statement,
                nint tail);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_step(nint statement);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_finalize(nint statement);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_bind_text(
                nint statement,
                int index,
                byte[] value,
                int length,
                nint destructor);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_bind_double(nint statement, int index, double value);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_bind_int(nint statement, int index, int value);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_bind_null(nint statement, int index);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_column_type(nint statement, int index);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern nint sqlite3_column_text(nint statement, int index);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_column_bytes(nint statement, int index);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern double sqlite3_column_double(nint statement, int index);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_column_int(nint statement, int index);

            [DllImport("arm64\\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int sqlite3_changes(nint db);
        }

        // MARK: - Constants

        private static readonly System.Collections.Generic.IReadOnlyList<string> auditEntryColumns =
            System.Array.AsReadOnly(new[]
            {
                "id",
                "timestamp",
                "category",
                "token_id",
                "token_name",
                "token_prefix",
                "client_address",
                "connection_id",
                "action",
                "status",
                "query",
                "raw"
            });

        /// <summary>
        /// SQLite's SQLITE_TRANSIENT destructor value, telling sqlite3_bind_text to copy the
        /// buffer.
        /// </summary>
        private static readonly nint SQLITE_TRANSIENT = new IntPtr(-1);

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Entries older than this many days are removed each time the database is opened.
        /// </summary>
        private const int RetentionDays = 90;
        private const int BusyTimeoutMilliseconds = 2000;

        /// <summary>
        /// Result codes from SQLite; SQLITE_NULL is instead a column type code returned by
        /// sqlite3_column_type.
        /// </summary>
        private const int SQLITE_OK = 0;
        private const int SQLITE_ROW = 100;
        private const int SQLITE_DONE = 101;
        private const int SQLITE_NULL = 5;
    }
}
