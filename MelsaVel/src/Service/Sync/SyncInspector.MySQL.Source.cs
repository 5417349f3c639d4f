/*
 * Reads a MySQL-style source database's schema from information_schema and builds a MySource
 * describing what a sync would dump. ReadSource is the main path: it identifies the server, tries
 * to take a named probe lock, loads tables, resolves the scope into dumped tables, views and
 * sequences, sums their sizes, then attaches columns, indexes, triggers, definers and foreign keys
 * from the helper readers. Table keys are always built with an empty schema, so every lookup must
 * build names the same way. ForeignKeysFromOtherDatabases finds keys in other schemas that point
 * into this one, either from KEY_COLUMN_USAGE or from InnoDB's internal foreign-key table, whose
 * names are filename-encoded. FileSource builds a comparable MySource from dump-file facts instead
 * of a live session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service.Sync {
	internal sealed partial class SyncInspector {
		private sealed partial class MyReader {
			/// <summary>
			/// Groups one row per column into table, then column name, then MyColumn; a repeated
			/// column name for the same table overwrites the earlier entry.
			/// </summary>
			public Dictionary<SyncObjectName, Dictionary<string, MyColumn>> Columns() {
				// COALESCE turns the NULL charset and collation of non-character columns into
				// empty strings.
				var sql = "SELECT TABLE_NAME AS tab, COLUMN_NAME AS name, DATA_TYPE AS data_type, COLUMN_TYPE AS column_type,\r\n" +
					"  COALESCE(CHARACTER_SET_NAME, '') AS charset, COALESCE(COLLATION_NAME, '') AS collation_name\r\n" +
					"FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = " + session.Literal(database);
				var result = new Dictionary<SyncObjectName, Dictionary<string, MyColumn>>();
				foreach (RowInterface row in session.Rows(sql)) {
					var column = new MyColumn(
						SyncSession.Value(row, "data_type"), SyncSession.Value(row, "column_type"),
						SyncSession.Value(row, "charset"), SyncSession.Value(row, "collation_name")
					);
					// The schema is left empty because the query is already limited to one
					// database, which matches the keys ReadSource uses.
					var name = new SyncObjectName("", SyncSession.Value(row, "tab"));
					if (!result.TryGetValue(name, out var dictionary)) {
						dictionary = new Dictionary<string, MyColumn>();
						result[name] = dictionary;
					}
					dictionary[SyncSession.Value(row, "name")] = column;
				}
				return result;
			}

			/// <summary>
			/// DISTINCT is needed because STATISTICS has one row per indexed column, so a
			/// two-column index would otherwise appear twice.
			/// </summary>
			public Dictionary<SyncObjectName, HashSet<string>> Indexes() {
				var sql = "SELECT DISTINCT TABLE_NAME AS tab, INDEX_NAME AS name\r\n" +
					"FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = " + session.Literal(database);
				var result = new Dictionary<SyncObjectName, HashSet<string>>();
				foreach (RowInterface row in session.Rows(sql)) {
					Insert(result, new SyncObjectName("", SyncSession.Value(row, "tab")), SyncSession.Value(row, "name"));
				}
				return result;
			}

			/// <summary>
			/// Returns triggers on every table in the database; ReadSource drops those on tables it
			/// does not dump.
			/// </summary>
			public List<(SyncObjectName Table, string Name, string Definer)> Triggers() {
				var sql = "SELECT EVENT_OBJECT_TABLE AS tab, TRIGGER_NAME AS name, DEFINER AS definer\r\n" +
					"FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = " + session.Literal(database);
				return session.Rows(sql).Select(row => (
					new SyncObjectName("", SyncSession.Value(row, "tab")), SyncSession.Value(row, "name"), SyncSession.Value(row, "definer")
				)).ToList();
			}

			/// <summary>
			/// One MyForeignKey per key column, not per constraint; the ORDER BY keeps a
			/// multi-column constraint's rows adjacent and in column order.
			/// </summary>
			public List<MyForeignKey> ForeignKeys() {
				var sql =
					"SELECT TABLE_SCHEMA AS tab_schema, TABLE_NAME AS tab, CONSTRAINT_NAME AS name, COLUMN_NAME AS col,\r\n" +
					"  REFERENCED_TABLE_SCHEMA AS ref_schema, REFERENCED_TABLE_NAME AS ref_tab, REFERENCED_COLUMN_NAME AS ref_col\r\n" +
					"FROM information_schema.KEY_COLUMN_USAGE\r\n" +
					"WHERE TABLE_SCHEMA = " + session.Literal(database) + " AND REFERENCED_TABLE_NAME IS NOT NULL\r\n" +
					"ORDER BY TABLE_NAME, CONSTRAINT_NAME, ORDINAL_POSITION";
				return session.Rows(sql).Select(ForeignKey).ToList();
			}

			/// <summary>
			/// Shared by both KEY_COLUMN_USAGE queries, which select the same column aliases.
			/// </summary>
			static MyForeignKey ForeignKey(RowInterface row) {
				return new MyForeignKey(
					SyncSession.Value(row, "tab_schema"), SyncSession.Value(row, "tab"), SyncSession.Value(row, "name"), SyncSession.Value(row, "col"),
					SyncSession.Value(row, "ref_schema"), SyncSession.Value(row, "ref_tab"), SyncSession.Value(row, "ref_col")
				);
			}

			/// <summary>
			/// Never throws on a failed query: the error message comes back as the warning with an
			/// empty list, and a null warning means the list is complete.
			/// </summary>
			public (List<MyForeignKey> ForeignKeys, string Warning) ForeignKeysFromOtherDatabases(SyncServerFacts server) {
				if (server.Engine == SyncEngine.MySQL && server.Version.Major >= 8) {
					var query =
						"SELECT TABLE_SCHEMA AS tab_schema, TABLE_NAME AS tab, CONSTRAINT_NAME AS name, COLUMN_NAME AS col,\r\n" +
						"  REFERENCED_TABLE_SCHEMA AS ref_schema, REFERENCED_TABLE_NAME AS ref_tab, REFERENCED_COLUMN_NAME AS ref_col\r\n" +
						"FROM information_schema.KEY_COLUMN_USAGE\r\n" +
						"WHERE REFERENCED_TABLE_SCHEMA = " + session.Literal(database) + "\r\n" +
						"  AND TABLE_SCHEMA <> " + session.Literal(database);
					try {
						return (session.Rows(query).Select(ForeignKey).ToList(), null);
					} catch (Exception error) {
						return (new List<MyForeignKey>(), error.Message);
					}
				}

				// Fallback path: INNODB_SYS_FOREIGN stores names as "database/table" in filename
				// encoding, so a database name with a non-ASCII character cannot be matched and
				// only a warning is returned.
				var encoded = FilenameEncoded(database);
				if (encoded == null) {
					return (new List<MyForeignKey>(), string.Format(
						Localizer.Localized("Sync_innodb_name_unmatched"), database
					));
				}
				// Both the encoded and the raw name are tried, and the set collapses them when
				// equal. '!' escapes LIKE wildcards, so "my_db" becomes 'my!_db/%' and its
				// underscore matches only itself.
				var prefixes = Sorted(new HashSet<string>{ encoded, database })
					.Select(name => session.Literal(name.Replace("!", "!!").Replace("_", "!_").Replace("%", "!%") + "/%"))
					.ToList();
				Func<string, string> under = column => "(" + string.Join(" OR ", prefixes.Select(prefix =>
					column + " LIKE " + prefix + " ESCAPE '!'"
				)) + ")";
				// Keeps keys whose referenced table is inside this database and whose owning table
				// is not.
				var sql = "SELECT ID AS id, FOR_NAME AS for_name, REF_NAME AS ref_name FROM information_schema.INNODB_SYS_FOREIGN\r\n" +
					"WHERE " + under("REF_NAME") + " AND NOT " + under("FOR_NAME");
				try {
					var result = new List<MyForeignKey>();
					foreach (RowInterface row in session.Rows(sql)) {
						var forName = FilenameDecodedPath(SyncSession.Value(row, "for_name"));
						var refName = FilenameDecodedPath(SyncSession.Value(row, "ref_name"));
						// ID has the form "database/constraint", so only the part after the slash
						// is kept as the key name.
						var name = FilenameDecodedPath(SyncSession.Value(row, "id")).Item2;
						// This table gives no column-level detail, so both column names stay
						// empty.
						result.Add(new MyForeignKey(forName.Item1, forName.Item2, name, "", refName.Item1, refName.Item2, ""));
					}
					return (result, null);
				} catch (Exception error) {
					return (new List<MyForeignKey>(), error.Message);
				}
			}

			public static string FilenameEncoded(string name) {
				var result = new StringBuilder();
				foreach (char character in name) {
					if ((character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z')
						|| (character >= '0' && character <= '9') || character == '_') {
						result.Append(character);
					} else if (character < 128) {
						result.Append("@" + ((int)character).ToString("x4", CultureInfo.InvariantCulture));
					} else {
						return null;
					}
				}
				return result.ToString();
			}

			/// <summary>
			/// Splits at the first slash into database and table; without a slash the database is
			/// "" and the whole path is decoded as the table.
			/// </summary>
			public static (string Database, string Table) FilenameDecodedPath(string path) {
				string Decode(string part) {
					var result = new StringBuilder();
					int index = 0;
					while (index < part.Length) {
						uint value;
						// Needs four characters after '@' that parse as hex, so "a@002db" decodes
						// to "a-b". Values in the surrogate range 0xD800 to 0xDFFF, or a short or
						// malformed sequence, leave the '@' as a literal character.
						if (part[index] == '@' && index + 5 <= part.Length
							&& uint.TryParse(part.Substring(index + 1, 4), NumberStyles.AllowHexSpecifier,
								CultureInfo.InvariantCulture, out value)
							&& (value < 0xD800 || value > 0xDFFF)) {
							result.Append((char)value);
							index += 5;
						} else {
							result.Append(part[index]);
							index += 1;
						}
					}
					return result.ToString();
				}

				int slash = path.IndexOf('/');
				return slash < 0 ? ("", Decode(path)) : (Decode(path.Substring(0, slash)), Decode(path.Substring(slash + 1)));
			}

			public MySource ReadSource(SyncScope scope, string probeLock) {
				var identity = Server();
				SyncServerFacts server = identity.Item1;

				bool holdsLock = false;
				string connection = "";
				// The probe lock is attempted only when the third item of Server()'s result is
				// false.
				if (!identity.Item3) {
					// A timeout of 0 makes GET_LOCK return at once; only "1" means the lock was
					// taken, and a failed query gives null, so no lock is recorded.
					var probe = SyncInspector.RowsIgnoringErrors(session,
						"SELECT GET_LOCK(" + session.Literal(probeLock) + ", 0) AS got" +
						", CONNECTION_ID() AS id"
					)?.FirstOrDefault();
					if (probe != null && SyncSession.Value(probe, "got") == "1") {
						server = WithProbeIdentity(server, probeLock);
						holdsLock = true;
						connection = SyncSession.Value(probe, "id");
					}
				}

				var source = new MySource(server, database, scope) {
					ProbeLock = probeLock, HoldsProbeLock = holdsLock, ProbeConnection = connection
				};
				// Give this cursor fresh statistics; the table sizes below change with the data on a busy source.
				if (server.Engine == SyncEngine.MySQL && server.Version.Major >= 8) {
					SyncInspector.RunIgnoringErrors(session, "SET SESSION information_schema_stats_expiry = 0");
				}
				source.Tables = Tables();
				// Whole-database scope dumps every table, every view and every entry whose type is
				// "SEQUENCE", and it also collects routine and event definers.
				if (scope.IsWholeDatabase) {
					source.DumpedTables = new HashSet<SyncObjectName>(source.Tables.Where(pair => pair.Value.IsTable).Select(pair => pair.Key));
					source.DumpedViews = new HashSet<SyncObjectName>(source.Tables.Where(pair => pair.Value.IsView).Select(pair => pair.Key));
					source.DumpedSequences = new HashSet<SyncObjectName>(source.Tables.Where(pair => pair.Value.Type == "SEQUENCE").Select(pair => pair.Key));
					source.RoutineDefiners.UnionWith(session.Rows("SELECT DEFINER AS definer FROM information_schema.ROUTINES\r\nWHERE ROUTINE_SCHEMA = " + session.Literal(database))
						.Select(item => SyncSession.Value(item, "definer")));
					var events = RowsIgnoringErrors(session,
						"SELECT DEFINER AS definer FROM information_schema.EVENTS\r\n" +
						"WHERE EVENT_SCHEMA = " + session.Literal(database));
					var eventDefiners = events?.Select(item => SyncSession.Value(item, "definer")).ToList() ?? new List<string>();
					// An empty event list and a failed events query both leave EventDefiners null
					// rather than an empty set.
					source.EventDefiners = eventDefiners.Count == 0 ? null : new HashSet<string>(eventDefiners);
				} else {
					// Named scopes are reduced to empty-schema names; a name that is missing or of
					// the wrong kind throws a SyncError that names the requested object.
					foreach (SyncObjectName name in scope.Tables) {
						var local = new SyncObjectName("", name.Name);
						if (Find(source.Tables, local)?.IsTable != true) throw new SyncError(string.Format(Localizer.Localized("Sync_source_no_table"), name.ToString()));
						source.DumpedTables.Add(local);
					}
					foreach (SyncObjectName name in scope.Views) {
						var local = new SyncObjectName("", name.Name);
						if (Find(source.Tables, local)?.IsView != true) throw new SyncError(string.Format(Localizer.Localized("Sync_source_no_view"), name.ToString()));
						source.DumpedViews.Add(local);
					}
				}
				// Only dumped tables count toward SizeBytes, and a table not found adds 0.
				source.SizeBytes = source.DumpedTables.Sum(name => Find(source.Tables, name)?.Size ?? 0L);
				source.Columns = Columns();
				source.Indexes = Indexes();
				foreach (var trigger in Triggers()) {
					// Definers of triggers on dumped tables go into RoutineDefiners, alongside
					// routine definers.
					if (!source.DumpedTables.Contains(trigger.Table)) continue;
					Insert(source.Triggers, trigger.Table, trigger.Name);
					source.RoutineDefiners.Add(trigger.Definer);
				}
				// View definers go into Definers, not RoutineDefiners; the query is skipped when
				// no views are dumped.
				if (source.DumpedViews.Count > 0) {
					foreach (RowInterface row in session.Rows("SELECT TABLE_NAME AS name, DEFINER AS definer FROM information_schema.VIEWS\r\n" +
						"WHERE TABLE_SCHEMA = " + session.Literal(database)).Where(view => source.DumpedViews.Contains(new SyncObjectName("", SyncSession.Value(view, "name"))))) {
						source.Definers.Add(SyncSession.Value(row, "definer"));
					}
				}
				// Only keys owned by this database; keys from other databases come from
				// ForeignKeysFromOtherDatabases, which is not called here.
				source.ForeignKeys = ForeignKeys();
				return source;
			}

			/// <summary>
			/// Entries get size 0 and the database name is empty, because a dump file gives
			/// neither.
			/// </summary>
			public static MySource FileSource(SyncDumpFileFacts file, SyncServerFacts server) {
				var source = new MySource(server, "", SyncScope.WholeDatabase);
				foreach (SyncObjectName name in file.Tables ?? new List<SyncObjectName>()) {
					source.Tables[name] = new MyTable("BASE TABLE", 0);
					source.DumpedTables.Add(name);
				}
				foreach (SyncObjectName name in file.Views) {
					source.Tables[name] = new MyTable("VIEW", 0);
					source.DumpedViews.Add(name);
				}
				source.DumpedSequences = new HashSet<SyncObjectName>(file.Sequences);
				source.WrittenTables = new HashSet<SyncObjectName>(file.WrittenTables);
				source.Definers = new HashSet<string>(file.Definers);
				foreach (SyncDumpForeignKey key in file.ForeignKeys) {
					// Zip pairs columns by position, giving one MyForeignKey per pair; if the
					// lists differ in length, the extra columns are dropped.
					foreach (var pair in key.Columns.Zip(key.ReferencedColumns, (first, second) => (first, second))) {
						string column = pair.Item1;
						string refColumn = pair.Item2;
						source.ForeignKeys.Add(new MyForeignKey("", key.Table, key.Name, column, key.ReferencedSchema, key.ReferencedTable, refColumn));
					}
				}
				return source;
			}
		}
	}
}
