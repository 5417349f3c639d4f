/*
 * Serves three chat tools on an open Diagram window: diagram_get describes the diagram's tables,
 * diagram_apply turns a list of operations into pending table edits, and diagram_review_sql lists
 * the SQL a commit would run. Run is the single entry point: it builds a Context for the window,
 * dispatches by tool name and returns any exception as an error dictionary. Apply works in three
 * passes. ReadOperation decodes each JSON operation into an Operation, Check replays them on a
 * Draft copy of the tables to refuse a bad proposal before anything changes, and ApplyLive edits
 * the live SQLItem models and their undo history. Pending foreign keys store table and column
 * names, so renames go through RenamePendingKeys and RenamePendingKeyColumns, with KeySeesPending
 * deciding which name a key holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Metrics;
using MelsaVel.Source.Windows.Metrics.Board;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Diagram
{
    // The schema tools the chat uses on a connection's Diagram window: read the tables on the
    // diagram and propose changes to them as pending changes. A proposal runs nothing: the user
    // reviews the SQL and commits with Ctrl+S, as when designing tables by hand.
    //
    // A proposal is all or none: every operation is checked first, against the diagram and the
    // operations before it, and all are applied, or none. The live table models are edited in
    // place, so what the diagram, its SQL review and its commit show afterwards is the same as
    // after the same steps done by hand: a new table is one new table until committed, an edit
    // to a table marks it changed. Every edit goes to the diagram's undo history, one step per
    // proposal.
    public static class DiagramToolService
    {
        /// <summary>
        /// Tool names as the chat sees them. Run, InputSchema and Description switch on these exact
        /// strings.
        /// </summary>
        public const string GetName = "diagram_get";
        public const string ApplyName = "diagram_apply";
        public const string ReviewName = "diagram_review_sql";

        /// <summary>
        /// ChatTools lists the tools in this order.
        /// </summary>
        public static readonly string[] Names = new [] { GetName, ApplyName, ReviewName };

        // The drivers that write a foreign key's statement.
        public static readonly SQLDriver[] ForeignKeyDrivers = new [] { SQLDriver.PostgreSQL, SQLDriver.Redshift, SQLDriver.Cockroach, SQLDriver.Greenplum, SQLDriver.Vertica, SQLDriver.MySQL, SQLDriver.MariaDB, SQLDriver.MicrosoftSQLServer };

        /// <summary>
        /// Offered as the enum of on_delete and on_update in the schema, and checked by
        /// ReferentialAction against the uppercased text of the call.
        /// </summary>
        public static readonly string[] ReferentialActions = new [] { "NO ACTION", "RESTRICT", "CASCADE", "SET NULL", "SET DEFAULT" };

        /// <summary>
        /// Position is meaning here: an Operation's Kind is the index of its name in this array.
        /// ReadOperation sets Kind that way, Apply's error messages look the name up by it, and
        /// Check and ApplyLive switch on the same numbers, so reordering the array changes what
        /// every Kind means.
        /// </summary>
        public static readonly string[] OperationNames = new [] { "create_table", "rename_table", "add_columns", "update_column", "drop_column", "set_primary_key", "add_foreign_key", "drop_foreign_key" };

        /// <summary>
        /// Built once, when the class is first used: one tool per name, each with its description
        /// and with its schema built without connection_id.
        /// </summary>
        public static IReadOnlyList<ChatHostTool> ChatTools { get; } = Names.Select(name =>
            new ChatHostTool(name, Description(name), MetricsBoardSchema.Json(InputSchema(name, false), false))).ToList();

        /// <summary>
        /// Above this many tables, a diagram_get without a tables filter returns only names and
        /// primary keys. Example: 150 tables and no filter give the brief list, while 100 tables
        /// give the full one.
        /// </summary>
        public const int FullListLimit = 100;

        /// <summary>
        /// Sent back as pending with every diagram_apply that succeeds.
        /// </summary>
        private const string PendingNote = "Nothing has run. Check the SQL with diagram_review_sql; the user commits it (Ctrl+S).";

        /// <summary>
        /// A JSON Schema property of the given type. The description key is left out when no
        /// description is given.
        /// </summary>
        private static Dictionary<string, object> Property(string type, string description = null)
        {
            var property = new Dictionary<string, object> { { "type", type } };
            if (description != null)
            {
                property["description"] = description;
            }
            return property;
        }

        /// <summary>
        /// A JSON Schema array of strings, used for lists of table or column names.
        /// </summary>
        private static Dictionary<string, object> NameArray(string description)
        {
            return new Dictionary<string, object> { { "type", "array" }, { "items", Property("string") }, { "description", description } };
        }

        /// <summary>
        /// The schema of one column object, which ReadColumnSpec reads back. Only name and type are
        /// required. The schema lists both default and default_expression, but ReadDefault refuses
        /// a column that gives both.
        /// </summary>
        private static Dictionary<string, object> ColumnSchema()
        {
            return new Dictionary<string, object>
            {
                { "type", "object" },
                { "properties", new Dictionary<string, object>
                    {
                        { "name", Property("string") },
                        { "type", Property("string", "The driver's own type name, with its size, such as varchar(255).") },
                        { "nullable", Property("boolean", "Whether it takes NULL. Default true.") },
                        { "default", Property("string", "A default value, quoted as the type needs at commit.") },
                        { "default_expression", Property("string", "A default as SQL, such as CURRENT_TIMESTAMP, instead of default.") },
                        { "comment", Property("string") }
                    }
                },
                { "required", new [] { "name", "type" } }
            };
        }

        /// <summary>
        /// Builds the JSON Schema of a tool's arguments. When connectionId is true, a required
        /// connection_id is added for callers that pick the connection by id; ChatTools passes
        /// false. additionalProperties false rejects keys the schema doesn't list. The review tool
        /// gets an object with no properties, and with connectionId false nothing is required.
        /// </summary>
        public static Dictionary<string, object> InputSchema(string name, bool connectionId)
        {
            var properties = new Dictionary<string, object>();
            var required = new List<string>();
            if (connectionId)
            {
                properties["connection_id"] = Property("string", "UUID of the connection whose Diagram window is open");
                required.Add("connection_id");
            }
            switch (name)
            {
                case GetName:
                    properties["tables"] = NameArray("Only these tables, with their columns and keys. Leave it out for all.");
                    break;

                case ApplyName:
                    // One item schema serves every op. Which keys belong to which op is stated
                    // only in the descriptions, and ReadOperation enforces it op by op.
                    properties["operations"] = new Dictionary<string, object>
                    {
                        { "type", "array" },
                        { "description", "Changes, applied in order, all or none. Each is pending until the user commits." },
                        { "items", new Dictionary<string, object>
                            {
                                { "type", "object" },
                                { "properties", new Dictionary<string, object>
                                    {
                                        { "op", new Dictionary<string, object> { { "type", "string" }, { "enum", OperationNames } } },
                                        { "table", Property("string", "The table's name, as diagram_get gives it.") },
                                        { "new_name", Property("string", "rename_table, update_column: the new name.") },
                                        { "columns", new Dictionary<string, object> { { "type", "array" }, { "description", "create_table: its columns (leave it out for the driver's own id column). add_columns: the columns to add at the end." }, { "items", ColumnSchema() } } },
                                        { "column", Property("string", "update_column, drop_column: the column's name.") },
                                        { "primary_key", NameArray("create_table, set_primary_key: the primary key's columns ([] for none).") },
                                        { "type", Property("string", "update_column: the new type.") },
                                        { "nullable", Property("boolean", "update_column: whether it takes NULL.") },
                                        { "default", Property("string", "update_column: the new default value.") },
                                        { "default_expression", Property("string", "update_column: the new default, as SQL.") },
                                        { "drop_default", Property("boolean", "update_column: true removes the default.") },
                                        { "comment", Property("string", "update_column: the new comment.") },
                                        { "key_columns", NameArray("add_foreign_key, drop_foreign_key: the foreign key's columns in table.") },
                                        { "references_table", Property("string", "add_foreign_key: the table it points to.") },
                                        { "references_columns", NameArray("add_foreign_key: the columns it points to, one per key column.") },
                                        { "on_delete", new Dictionary<string, object> { { "type", "string" }, { "enum", ReferentialActions } } },
                                        { "on_update", new Dictionary<string, object> { { "type", "string" }, { "enum", ReferentialActions } } },
                                        { "name", Property("string", "drop_foreign_key: the key's name, or give key_columns.") }
                                    }
                                },
                                { "required", new [] { "op" } }
                            }
                        }
                    };
                    required.Add("operations");
                    break;
            }

            return new Dictionary<string, object>
            {
                { "type", "object" },
                { "properties", properties },
                { "required", required },
                { "additionalProperties", false }
            };
        }

        /// <summary>
        /// The text the chat sees for a tool. Any name other than the read and apply tools gets the
        /// review text.
        /// </summary>
        public static string Description(string name)
        {
            switch (name)
            {
                case GetName:
                    return "Read the tables on the diagram: their columns, primary keys and foreign keys, which of them are pending (new, changed, renamed or dropped), and the table the user selected.";
                case ApplyName:
                    return "Design the diagram's tables: create_table, rename_table, add_columns, update_column, drop_column, set_primary_key, add_foreign_key, drop_foreign_key. Send every change in one call: all are checked first, then all apply or none. They are pending changes: nothing runs until the user reviews and commits them.";
                default:
                    return "Show the SQL statements that Commit would run now, for every pending change of the connection. Nothing runs.";
            }
        }

        /// <summary>
        /// Builds the system text for a chat opened on this diagram, as paragraphs joined by blank
        /// lines. The opening names the connection, its id and its driver when the service holds a
        /// Connection, then the database when it has a name. The schema follows only when it is
        /// non-empty and differs from the database name, so a schema named like its database isn't
        /// repeated.
        /// </summary>
        public static string Instructions(DiagramController diagram)
        {
            var text = new List<string>();
            var svc = diagram.DatabaseSv;
            var opening = "You are in the MelsaVel Diagram";
            if (svc.connection is Connection connection)
            {
                var id = MCPUuid.Format(MCPConnectionResolver.UuidFor(connection));
                opening += " of the connection \"" + connection.Name + "\" (connection id " + id + ", " + connection.Driver().ToString() + ")";
            }
            var db = svc.DatabaseName ?? "";
            if (db.Length > 0)
            {
                opening += ", database \"" + db + "\"";
            }
            var schema = diagram.AssistantSchemaName;
            if (schema.Length > 0 && schema != db)
            {
                opening += ", schema \"" + schema + "\"";
            }
            text.Add(opening + ".");
            text.Add("Design the schema with the diagram tools: diagram_get reads the tables on the diagram, diagram_apply changes them, diagram_review_sql shows the SQL the commit will run. A tool that asks for connection_id takes the connection id above.");
            text.Add("Every change is pending: nothing runs on the database until the user reviews the SQL and commits it (Commit, Ctrl+S), or discards it. Never run CREATE, ALTER or DROP with the query tools: change tables only with diagram_apply. The user drops tables.");
            text.Add("Read the diagram before changing it. Send every change in one diagram_apply: it checks them all and applies all or none. Use the driver's own type names. To start a table with the driver's own id column (auto increment where the driver has it), leave columns out of create_table and add the others with add_columns. After a change, read diagram_review_sql, fix what's wrong, then tell the user to review and commit.");
            // The foreign key warning needs a known driver: with no open database, no line is
            // added.
            if (svc.database?.Driver() is SQLDriver driver && !ForeignKeyDrivers.Contains(driver))
            {
                text.Add("MelsaVel can't add foreign keys on this driver.");
            }
            text.Add("When the chat doesn't give a table's structure, look it up: list_tables lists the tables, describe_table shows how one is made.");
            // Added only when a table is selected on the diagram, so that "this" in the user's
            // message has something to point to.
            if (diagram.SelectedDiagramTable is SQLItem selected)
            {
                text.Add("The user selected the table " + selected.LastName + ": \"this\" means it.");
            }
            return string.Join("\n\n", text);
        }

        /// <summary>
        /// Tool failures are handed back as data in this shape, not thrown to the caller.
        /// </summary>
        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "error", message } };
        }

        /// <summary>
        /// Turns the JSON text of a tool call into plain dictionaries and lists through JsonHelper.
        /// Empty text, malformed JSON and JSON whose top level isn't an object all give an empty
        /// dictionary, and the tool then reports its own missing arguments. DateParseHandling.None
        /// keeps strings that look like dates as strings, instead of letting Json.NET turn them
        /// into DateTime values.
        /// </summary>
        public static Dictionary<string, object> ParseArguments(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, object>();
            }
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    return JsonHelper.ToObject(JToken.ReadFrom(reader)) as Dictionary<string, object> ?? new Dictionary<string, object>();
                }
            }
            catch (JsonException)
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// The single entry point for the three tools. The Context is built inside the try, so a
        /// closed diagram, or one without an open database, also comes back as an error. A Failure
        /// carries a message written for the chat; any other exception is returned with its own
        /// message.
        /// </summary>
        public static Dictionary<string, object> Run(string name, Dictionary<string, object> arguments, DiagramController diagram)
        {
            try
            {
                var context = new Context(diagram);
                switch (name)
                {
                    case GetName:
                        return Get(arguments, context);
                    case ApplyName:
                        return Apply(arguments, context);
                    case ReviewName:
                        return Review(context);
                    default:
                        return Error("Unknown tool " + name + ".");
                }
            }
            catch (Failure e)
            {
                return Error(e.Message);
            }
            catch (Exception e)
            {
                return Error(e.Message);
            }
        }

        // The Diagram window open on a connection of this id, if any.
        public static DiagramController ControllerFor(Connection connection)
        {
            // Connections are compared by their resolved UUID, not by reference. The first
            // matching open Diagram window wins, and the result is null when none is open.
            var id = MCPConnectionResolver.UuidFor(connection);
            return WorkspaceWindow.OpenDiagramControllers().FirstOrDefault(diagram =>
                diagram.DatabaseSv.connection is Connection opened && MCPConnectionResolver.UuidFor(opened) == id);
        }

        // ----- Reading the diagram -----

        private static bool IsTable(SQLItem item)
        {
            // The comparison ignores case, so an item typed "TABLE" counts. Every other item on
            // the diagram, such as a view, is left out of the editable tables.
            return string.Equals(item.Type, "table", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Answers diagram_get. Without a tables argument, every table is listed. With one, each
        /// name is resolved by Match against the current names; a table found more than once is
        /// kept once, in the order asked, and names that resolve to nothing go to not_found.
        /// Example: tables ["users", "USERS", "nope"] on a diagram with a single users table give
        /// that one table and not_found ["nope"].
        /// </summary>
        private static Dictionary<string, object> Get(Dictionary<string, object> arguments, Context context)
        {
            // Entries of tables that aren't strings are dropped silently, and a value that isn't
            // an array counts as no filter.
            var wanted = arguments.TryGetValue("tables", out var value) && value is List<object> names
                ? names.OfType<string>().ToList() : new List<string>();
            var result = new Dictionary<string, object>
            {
                { "connection", context.DatabaseSv.connection?.Name ?? "" },
                { "driver", context.Database.Driver().ToString() },
                { "database", context.DatabaseSv.DatabaseName ?? "" },
                { "pending_changes", DatabaseHelper.IsModified(context.DatabaseSv) }
            };
            if (context.Schema.Length > 0)
            {
                result["schema"] = context.Schema;
            }
            if (context.Diagram.SelectedDiagramTable is SQLItem selected)
            {
                result["selected_table"] = selected.LastName;
            }
            var tables = context.Tables;
            var missing = new List<string>();
            if (wanted.Count > 0)
            {
                tables = new List<SQLItem>();
                var live = context.Tables.Select(table => table.LastName).ToList();
                foreach (var name in wanted)
                {
                    if (Match(name, live) is int index)
                    {
                        if (!tables.Any(table => table == context.Tables[index]))
                        {
                            tables.Add(context.Tables[index]);
                        }
                    }
                    else
                    {
                        missing.Add(name);
                    }
                }
            }
            // A filter always gets the full detail, however many tables the diagram holds.
            var brief = wanted.Count == 0 && context.Tables.Count > FullListLimit;
            result["tables"] = tables.Select(table => TableInfo(table, brief, context)).ToList();
            if (brief)
            {
                result["truncated"] = context.Tables.Count + " tables: only their names and primary keys are listed. Pass tables to read the columns and foreign keys of the ones you need.";
            }
            if (missing.Count > 0)
            {
                result["not_found"] = missing;
            }
            return result;
        }

        /// <summary>
        /// Describes one table. Its state is new for a table not yet created, renamed when its
        /// pending name differs from its committed one, and existing otherwise. The brief form
        /// stops after the primary key.
        /// </summary>
        private static Dictionary<string, object> TableInfo(SQLItem table, bool brief, Context context)
        {
            var result = new Dictionary<string, object> { { "name", table.LastName } };
            if (!string.IsNullOrEmpty(table.Schema))
            {
                result["schema"] = table.Schema;
            }
            if (table.WillInsert)
            {
                result["state"] = "new";
            }
            else if (table.LastName != table.Name)
            {
                result["state"] = "renamed";
                result["original_name"] = table.Name;
            }
            else
            {
                result["state"] = "existing";
            }
            // A copy of LastPrimary, or an empty list when it is null.
            result["primary_key"] = (table.LastPrimary ?? new List<string>()).ToList();
            if (brief)
            {
                return result;
            }
            // Unlike ActiveColumns, this keeps rows marked for deletion, so dropped columns are
            // reported with the state dropped. New columns follow the committed ones.
            result["columns"] = table.GetStructureRowsInLogicalOrder().Concat(table.WillInsertColumns).Select(ColumnInfo).ToList();
            // An existing table whose structure hasn't been read yet shows no columns. The note
            // tells the chat that this empty list doesn't mean the table has none.
            if (!ColumnsLoaded(table))
            {
                result["columns_note"] = "Its columns aren't loaded yet.";
            }
            result["foreign_keys"] = table.ForeignKeys.Select(key => ForeignKeyInfo(key, table, context)).ToList();
            return result;
        }

        /// <summary>
        /// Describes one column by its current name and type. nullable is reported only where the
        /// driver's row has an is_nullable field, and anything but NO, an empty value included,
        /// counts as nullable.
        /// </summary>
        private static Dictionary<string, object> ColumnInfo(RowInterface row)
        {
            var name = LastColumnName(row);
            var result = new Dictionary<string, object> { { "name", name }, { "type", LastColumnType(row) } };
            if (HasField(row, "is_nullable"))
            {
                result["nullable"] = (row.LastRaw("is_nullable") ?? "").ToUpperInvariant() != "NO";
            }
            if (DefaultValue(row) is string value)
            {
                result["default"] = value;
            }
            if (row.LastRaw("comment") is string comment && comment.Length > 0)
            {
                result["comment"] = comment;
            }
            if (row.WillInsert)
            {
                result["state"] = "new";
            }
            else if (row.WillDelete)
            {
                result["state"] = "dropped";
            }
            else if (row.IsModified())
            {
                // original_name is added only when the name read by Raw differs from the current
                // one, so a change of type alone doesn't look like a rename.
                result["state"] = "changed";
                var old = row.Raw(NameField(row)) ?? "";
                if (old != name)
                {
                    result["original_name"] = old;
                }
            }
            else
            {
                result["state"] = "existing";
            }
            return result;
        }

        // The column's default, or null when it has none.
        private static string DefaultValue(RowInterface row)
        {
            // A default held as a constant wins over the raw text. The constant DEFAULT stands for
            // no default; any other constant, such as NULL or an expression, is returned as it is.
            if (row.Constant("column_default") is string constant)
            {
                return constant == "DEFAULT" ? null : constant;
            }
            // Without a constant, an empty raw value also means no default.
            var value = row.LastRaw("column_default") ?? "";
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Describes one foreign key as it will be after commit: an edited key's pending version
        /// replaces the stored one. The referenced table is found among the diagram's tables by the
        /// name this key gives it, through KeyTableName. The schema is compared only when the key
        /// names one.
        /// </summary>
        private static Dictionary<string, object> ForeignKeyInfo(SQLForeignKey key, SQLItem owner, Context context)
        {
            var target = key.EditedForeignKey ?? key;
            var parent = Parent(target);
            var svc = context.DatabaseSv;
            var table = context.Tables.FirstOrDefault(a =>
                (parent.Schema.Length == 0 || (a.Schema ?? "") == parent.Schema) && KeyTableName(svc, owner, a) == parent.Name);
            var references = target.ParentColumns.ToList();
            // A new key whose owner doesn't see the parent's pending names holds the column names
            // read by Raw. Each one is mapped to the current name of the parent row with that Raw
            // name, and a name with no such row is shown as stored. Example: parent column uid is
            // renamed to user_id but not committed, and the parent comes after the owner; the key
            // holds uid and is shown as user_id.
            if (key.WillInsert && table is not null && !KeySeesPending(svc, owner, table, false))
            {
                references = references.Select(column =>
                {
                    var row = ActiveColumns(table).FirstOrDefault(a => a.Raw(NameField(a)) == column);
                    return row is not null ? LastColumnName(row) : column;
                }).ToList();
            }
            // When the parent isn't on the diagram, its name is shown as the key stores it.
            var referenced = new Dictionary<string, object> { { "table", table?.LastName ?? parent.Name }, { "columns", references } };
            if (parent.Schema.Length > 0)
            {
                referenced["schema"] = parent.Schema;
            }
            var result = new Dictionary<string, object>
            {
                { "key_columns", target.ChildColumns.ToList() },
                { "references", referenced },
                { "on_update", target.OnUpdate ?? "" },
                { "on_delete", target.OnDelete ?? "" }
            };
            if (!string.IsNullOrEmpty(key.ConstraintName))
            {
                result["name"] = key.ConstraintName;
            }
            // The states are tested in this order, so a new key that also has an edit still reads
            // as new.
            if (key.WillInsert)
            {
                result["state"] = "new";
            }
            else if (key.WillDelete)
            {
                result["state"] = "dropped";
            }
            else if (key.EditedForeignKey != null)
            {
                result["state"] = "changed";
            }
            else
            {
                result["state"] = "existing";
            }
            return result;
        }

        /// <summary>
        /// When ParentNames holds exactly two entries, they are read as schema, then name, and take
        /// precedence over ParentSchema and ParentName. Nulls become empty strings.
        /// </summary>
        private static (string Schema, string Name) Parent(SQLForeignKey key)
        {
            if (key.ParentNames.Count == 2)
            {
                return (key.ParentNames[0] ?? "", key.ParentNames[1] ?? "");
            }
            return (key.ParentSchema ?? "", key.ParentName ?? "");
        }

        /// <summary>
        /// Answers diagram_review_sql with DatabaseHelper.GenerateSQL for the whole connection,
        /// dropping blank statements. Pending edits made outside the diagram therefore appear too.
        /// </summary>
        private static Dictionary<string, object> Review(Context context)
        {
            var statements = DatabaseHelper.GenerateSQL(context.DatabaseSv).Where(query => !string.IsNullOrWhiteSpace(query)).ToList();
            if (statements.Count == 0)
            {
                return new Dictionary<string, object> { { "statements", statements }, { "note", "Nothing is pending." } };
            }
            return new Dictionary<string, object> { { "statements", statements }, { "note", "Commit (Ctrl+S) runs these after the user reviews them: every pending change of the connection, not only the diagram's. Nothing has run." } };
        }

        // ----- Proposing changes -----

        private sealed class Operation
        {
            /// <summary>
            /// The decoded form of one operation; each op uses only some of these fields. Kind is
            /// the index of its name in OperationNames, from 0 for create_table to 7 for
            /// drop_foreign_key.
            /// </summary>
            public int Kind;
            public string Table = "";
            public string NewName = "";
            /// <summary>
            /// On create_table, null means no columns were given and the driver's own id column is
            /// used. On add_columns, ColumnSpecs guarantees at least one column.
            /// </summary>
            public List<ColumnSpec> Columns;
            public string Column = "";
            public ColumnChange Change = new ColumnChange();
            /// <summary>
            /// null means not given, and an empty list means no primary key. create_table treats
            /// the two differently.
            /// </summary>
            public List<string> PrimaryKey;
            /// <summary>
            /// For add_foreign_key only: the child columns. drop_foreign_key keeps its columns in
            /// DropColumns instead.
            /// </summary>
            public List<string> KeyColumns = new List<string>();
            public string Parent = "";
            public List<string> ParentColumns = new List<string>();
            /// <summary>
            /// The values used when the call leaves on_delete or on_update out, the same
            /// ReferentialAction returns for blank text.
            /// </summary>
            public string OnDelete = "NO ACTION";
            public string OnUpdate = "NO ACTION";
            /// <summary>
            /// For drop_foreign_key: the key's name, or null. ReadOperation ensures that at least
            /// one of KeyName and DropColumns is set.
            /// </summary>
            public string KeyName;
            public List<string> DropColumns;
        }

        private sealed class ColumnSpec
        {
            public string Name = "";
            public string Type = "";
            /// <summary>
            /// null when the call didn't give nullable; Fill then leaves that field of the new row
            /// as it was created.
            /// </summary>
            public bool? Nullable;
            public DefaultChange Default;
            public string Comment;
        }

        /// <summary>
        /// Null means the default is removed; DefaultFields writes it to the row as the constant
        /// NULL.
        /// </summary>
        private enum DefaultKind { Value, Expression, Null }

        // A column's default: a text to quote as the type needs, a SQL expression as it is, or none.
        private sealed class DefaultChange
        {
            public DefaultChange(DefaultKind kind, string text = "")
            {
                Kind = kind;
                Text = text;
            }

            public DefaultKind Kind { get; }
            public string Text { get; }
        }

        private sealed class ColumnChange
        {
            /// <summary>
            /// The changes update_column asked for. Each field left null is not touched.
            /// </summary>
            public string NewName;
            public string Type;
            public bool? Nullable;
            public DefaultChange Default;
            /// <summary>
            /// Unlike the other fields, an empty comment still counts as a change, and it clears
            /// the comment.
            /// </summary>
            public string Comment;

            /// <summary>
            /// True when the call asked for no change at all; ReadOperation refuses such an
            /// update_column.
            /// </summary>
            public bool IsEmpty => NewName == null && Type == null && Nullable == null && Default == null && Comment == null;
        }

        // A table as the proposal leaves it so far: its columns by name, in order, its primary key and
        // its foreign keys as (name, child columns), so a later operation can be checked against the
        // ones before it.
        private sealed class DraftTable
        {
            /// <summary>
            /// The table's name as the proposal leaves it. A rename_table check updates it.
            /// </summary>
            public string Name;
            /// <summary>
            /// Current column names, with new columns included and dropped ones left out. Checks
            /// update the list as operations add, rename and drop columns.
            /// </summary>
            public List<string> Columns;
            public List<string> PrimaryKey;
            /// <summary>
            /// Keys added by the proposal get an empty name, so only their child columns can find
            /// them again.
            /// </summary>
            public List<(string Name, List<string> Child)> ForeignKeys;

            // The columns are the driver's, so a proposal that changes them needs to have read them.
            public readonly bool ColumnsLoaded;

            /// <summary>
            /// A snapshot of a live table: its pending name, its pending primary key, and its keys
            /// not marked for deletion, each with an edited key's pending child columns.
            /// </summary>
            public DraftTable(SQLItem table)
            {
                Name = table.LastName;
                Columns = ActiveColumns(table).Select(LastColumnName).ToList();
                PrimaryKey = (table.LastPrimary ?? new List<string>()).ToList();
                ForeignKeys = table.ForeignKeys.Where(key => !key.WillDelete).Select(key => (key.ConstraintName ?? "", (key.EditedForeignKey ?? key).ChildColumns.ToList())).ToList();
                ColumnsLoaded = DiagramToolService.ColumnsLoaded(table);
            }

            /// <summary>
            /// A table the proposal creates. Its columns exist only in the proposal, so they count
            /// as loaded.
            /// </summary>
            public DraftTable(string name, List<string> columns, List<string> primaryKey)
            {
                Name = name;
                Columns = columns;
                PrimaryKey = primaryKey;
                ForeignKeys = new List<(string, List<string>)>();
                ColumnsLoaded = true;
            }
        }

        // The proposal so far, one operation at a time, as the database will see the tables.
        private sealed class Draft
        {
            /// <summary>
            /// Only tables are kept here. Views and other items are kept by name in OtherNames, so
            /// that no table name can clash with them.
            /// </summary>
            public readonly List<DraftTable> Tables;
            private readonly List<string> OtherNames;

            /// <summary>
            /// tables are the editable tables, and allTables is every item on the diagram; only the
            /// items that aren't tables are taken from it.
            /// </summary>
            public Draft(List<SQLItem> tables, List<SQLItem> allTables)
            {
                Tables = tables.Select(table => new DraftTable(table)).ToList();
                OtherNames = allTables.Where(table => !IsTable(table)).Select(table => table.LastName).ToList();
            }

            /// <summary>
            /// Resolves a table by Match against the draft's names, so a table renamed earlier in
            /// the proposal is found only by its new name. A name that matches a view gets a
            /// message of its own.
            /// </summary>
            public DraftTable Table(string name)
            {
                if (Match(name, Tables.Select(table => table.Name).ToList()) is int index)
                {
                    return Tables[index];
                }
                if (Match(name, OtherNames) is int)
                {
                    throw new Failure(name + " is a view: only tables can be changed.");
                }
                throw new Failure("No table named " + name + " on the diagram. diagram_get lists them.");
            }

            /// <summary>
            /// Checks the name against every name on the diagram, views included, ignoring case.
            /// except leaves one table out, so renaming users to Users isn't refused as a clash
            /// with itself.
            /// </summary>
            public bool HasTable(string name, DraftTable except = null)
            {
                return Tables.Where(table => table != except).Select(table => table.Name).Concat(OtherNames).Any(other => string.Equals(other, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// An error meant for the chat. Its message is returned as it is, with the operation's
        /// number added by Apply.
        /// </summary>
        private sealed class Failure : Exception
        {
            public Failure(string message) : base(message) { }
        }

        private sealed class Context
        {
            public DiagramController Diagram { get; }
            public DatabaseService DatabaseSv { get; }
            public DatabaseInterface Database { get; }
            public string Schema { get; }
            /// <summary>
            /// Re-read from the diagram and filtered to tables at every access, so each access
            /// returns a new list.
            /// </summary>
            public List<SQLItem> Tables => Diagram.AssistantTables.Where(IsTable).ToList();

            /// <summary>
            /// Refuses a closed diagram, and one whose service has no open database.
            /// </summary>
            public Context(DiagramController diagram)
            {
                if (diagram.IsClosed || diagram.DatabaseSv.database is not DatabaseInterface database)
                {
                    throw new Failure("The diagram's connection isn't open.");
                }
                Diagram = diagram;
                DatabaseSv = diagram.DatabaseSv;
                Database = database;
                Schema = diagram.AssistantSchemaName;
            }
        }

        // ----- Editing the live tables -----

        private static List<RowInterface> ActiveColumns(SQLItem table)
        {
            // The columns the table will have after commit: committed rows in logical order,
            // without the ones marked for deletion, then the new ones. The draft and the live
            // lookups both use this list, so they agree on names and order.
            return table.GetStructureRowsInLogicalOrder().Where(row => !row.WillDelete).Concat(table.WillInsertColumns).ToList();
        }

        /// <summary>
        /// A table's columns count as known when the table is new, when its structure has been
        /// read, or when it has new columns. An existing table whose structure hasn't been read yet
        /// has none of these.
        /// </summary>
        private static bool ColumnsLoaded(SQLItem table)
        {
            return table.WillInsert || table.CachedStructure.Count > 0 || table.WillInsertColumns.Count > 0;
        }

        /// <summary>
        /// Finds the live table by its current name. When Match returns null, the caller gets a
        /// Failure rather than an index error.
        /// </summary>
        private static SQLItem LiveTable(string name, Context context)
        {
            var tables = context.Tables;
            return tables[Match(name, tables.Select(table => table.LastName).ToList()) ?? throw new Failure("No table named " + name + " on the diagram.")];
        }

        /// <summary>
        /// Finds a column among the table's active columns the same way, so a dropped column can't
        /// be edited.
        /// </summary>
        private static RowInterface LiveColumn(string name, SQLItem table)
        {
            var columns = ActiveColumns(table);
            return columns[Match(name, columns.Select(LastColumnName).ToList()) ?? throw new Failure(table.LastName + " has no column named " + name + ".")];
        }

        // An empty new column, shaped after the table's other columns, in the editor's own table.
        private static List<ColumnInterface> ColumnTemplate(SQLItem table)
        {
            // Copies the shape of the first committed row, or of the first new row when there is
            // no committed one. An empty list means there was no row to copy.
            var row = table.CachedStructure.FirstOrDefault() ?? table.WillInsertColumns.FirstOrDefault();
            return row is null ? new List<ColumnInterface>() : DatabaseHelper.GetStructureColumns(row.AllColumns, table);
        }

        // The same empty column the editor's Add Column gives: added where a new column goes.
        private static RowInterface AddColumnRow(SQLItem table, List<ColumnInterface> template)
        {
            return table.AddEmptyRow(RowType.Structure, template, new List<string>(), false);
        }

        // Applies one operation to the live tables, as though the user had done it: the table is
        // edited in place and its edits reported to the diagram's undo history.
        private static SQLItem ApplyLive(Operation operation, Context context, List<string> notes)
        {
            var svc = context.DatabaseSv;
            switch (operation.Kind)
            {
                // create_table: a new, uncommitted table in the diagram's schema, laid out by
                // CreateTableStructure.
                case 0:
                {
                    var table = new SQLItem("", context.Schema, operation.Table, "table", context.Database) { WillInsert = true };
                    table.CreateTableStructure();
                    if (operation.Columns is List<ColumnSpec> columns)
                    {
                        // The template is taken before the rows made by CreateTableStructure are
                        // cleared, so the given columns keep their shape and replace those rows.
                        var template = ColumnTemplate(table);
                        table.WillInsertColumns.Clear();
                        foreach (var spec in columns)
                        {
                            Fill(AddColumnRow(table, template), spec, operation.Table, notes);
                        }
                        // Each primary key name takes the spelling of the given column it matches,
                        // ignoring case; a name with no match is kept as given. Example: columns
                        // Id and name with primary_key ["id"] set the key to ["Id"].
                        table.UpdatePrimary((operation.PrimaryKey ?? new List<string>()).Select(key => columns.FirstOrDefault(column => string.Equals(column.Name, key, StringComparison.OrdinalIgnoreCase))?.Name ?? key).ToList());
                    }
                    else if (operation.PrimaryKey is List<string> key)
                    {
                        // Without columns, the rows made by CreateTableStructure stay, and a given
                        // primary key replaces the table's own.
                        table.UpdatePrimary(key);
                    }
                    // The table is added first, then its creation is recorded for undo.
                    svc.AddTable(table);
                    svc.AddUndoStack(table, ActionType.Add);
                    return table;
                }
                case 1:
                {
                    var table = LiveTable(operation.Table, context);
                    var oldName = table.LastName;
                    // The undo entry is recorded before the rename and holds the edited name as it
                    // was, so undo can put that name back.
                    svc.AddUndoStack(new ItemChangeObject(table, ActionType.Rename, -1, table.EditedName, null));
                    table.UpdateName(operation.NewName);
                    // New foreign keys that name the table by its old name follow the rename, as
                    // their own undo entry.
                    RenamePendingKeys(svc, table, oldName, operation.NewName);
                    return table;
                }
                case 2:
                {
                    var table = LiveTable(operation.Table, context);
                    var template = ColumnTemplate(table);
                    // Check refuses only tables with unread columns. A table that counts as loaded
                    // can still have no row to copy, such as a new table whose columns were all
                    // dropped; that case is caught here.
                    if (template.Count == 0)
                    {
                        throw new Failure("MelsaVel hasn't read the columns of " + table.LastName + " yet.");
                    }
                    foreach (var spec in operation.Columns)
                    {
                        var row = AddColumnRow(table, template);
                        // Each column is its own undo entry, recorded before the column is filled.
                        // Apply groups them with the rest of the proposal.
                        svc.AddUndoStack(table, RowType.Structure, new List<RowInterface> { row }, null, new List<int> { -1 }, ActionType.Add);
                        Fill(row, spec, table.LastName, notes);
                    }
                    return table;
                }
                case 3:
                {
                    var table = LiveTable(operation.Table, context);
                    var row = LiveColumn(operation.Column, table);
                    var oldName = LastColumnName(row);
                    // Records an undo entry for this one cell before changing it. A field the
                    // driver's row lacks is skipped, with no entry recorded.
                    void Set(string field, string value, string constant)
                    {
                        if (row.AllColumns.FirstOrDefault(column => column.Name == field) is not ColumnInterface cell)
                        {
                            return;
                        }
                        svc.AddUndoStack(table, RowType.Structure, row, cell, ActionType.Modified);
                        DiagramToolService.Set(row, field, value, constant);
                    }
                    if (operation.Change.NewName is string newName)
                    {
                        Set(NameField(row), newName, null);
                        // The primary key is the names, so an edited one follows them.
                        if (table.WillInsert && table.EditedPrimary is List<string> key && key.Contains(oldName))
                        {
                            svc.AddUndoStack(new ItemChangeObject(table, ActionType.Primary, -1, null, key));
                            table.UpdatePrimary(key.Select(column => column == oldName ? newName : column).ToList());
                        }
                        // A column rename also rewrites the new foreign keys that name the column.
                        RenamePendingKeyColumns(svc, table, oldName, newName);
                    }
                    if (operation.Change.Type is string type)
                    {
                        Set(TypeField(row), type, null);
                    }
                    // A missing field is noted for the chat, and the local Set then skips it, so
                    // the operation still succeeds.
                    if (operation.Change.Nullable is bool nullable)
                    {
                        if (!HasField(row, "is_nullable"))
                        {
                            notes.Add(table.LastName + "." + oldName + ": this driver's structure has no nullable field.");
                        }
                        Set("is_nullable", nullable ? "YES" : "NO", null);
                    }
                    if (operation.Change.Default is DefaultChange change)
                    {
                        if (!HasField(row, "column_default"))
                        {
                            notes.Add(table.LastName + "." + oldName + ": this driver's structure has no default field.");
                        }
                        var (value, constant) = DefaultFields(change);
                        Set("column_default", value, constant);
                    }
                    if (operation.Change.Comment is string comment)
                    {
                        if (!HasField(row, "comment"))
                        {
                            notes.Add(table.LastName + "." + oldName + ": comments can't be set here on this table.");
                        }
                        Set("comment", comment, null);
                    }
                    // Once every field is set, the row is registered as changed on the table.
                    table.AddUpdateRow(RowType.Structure, row);
                    return table;
                }
                case 4:
                {
                    var table = LiveTable(operation.Table, context);
                    var row = LiveColumn(operation.Column, table);
                    var name = LastColumnName(row);
                    // A new column is removed outright, and its position among the new columns is
                    // kept for undo. A committed column is only marked for deletion, so the commit
                    // drops it.
                    if (row.WillInsert)
                    {
                        var index = table.WillInsertColumns.FindIndex(other => other == row);
                        svc.AddUndoStack(table, RowType.Structure, new List<RowInterface> { row }, null, new List<int> { index }, ActionType.Delete);
                        table.RemoveInsertRow(RowType.Structure, row);
                    }
                    else
                    {
                        svc.AddUndoStack(table, RowType.Structure, new List<RowInterface> { row }, null, new List<int> { 0 }, ActionType.Delete);
                        row.WillDelete = true;
                        table.AddUpdateRow(RowType.Structure, row);
                    }
                    // The primary key is adjusted only for a new table; an existing table's
                    // primary key is left as it stands.
                    if (table.WillInsert && table.EditedPrimary is List<string> key && key.Contains(name))
                    {
                        svc.AddUndoStack(new ItemChangeObject(table, ActionType.Primary, -1, null, key));
                        table.UpdatePrimary(key.Where(column => column != name).ToList());
                    }
                    return table;
                }
                case 5:
                {
                    var table = LiveTable(operation.Table, context);
                    // Columns are resolved to their current names, so the key matches the model's
                    // spelling.
                    var key = operation.PrimaryKey.Select(column => LastColumnName(LiveColumn(column, table))).ToList();
                    svc.AddUndoStack(new ItemChangeObject(table, ActionType.Primary, -1, null, table.EditedPrimary));
                    // For an existing table, a key equal to the committed one clears the pending
                    // key (null), so no empty change is recorded. Example: a committed key [id]
                    // with set_primary_key [id] leaves nothing pending, while [] is stored as an
                    // edit.
                    table.UpdatePrimary(table.WillInsert || !key.SequenceEqual(table.Primary ?? new List<string>()) ? key : null);
                    return table;
                }
                case 6:
                {
                    var table = LiveTable(operation.Table, context);
                    var parent = LiveTable(operation.Parent, context);
                    // Child columns use current names, because a table always sees its own pending
                    // columns (KeySeesPending with name false).
                    var child = operation.KeyColumns.Select(column => LastColumnName(LiveColumn(column, table))).ToList();
                    var pending = KeySeesPending(svc, table, parent, false);
                    // References hold the parent's current names when the key sees them. Otherwise
                    // they hold the names read by Raw, falling back to the current name for a
                    // column that has no such name.
                    var references = operation.ParentColumns.Select(column => LiveColumn(column, parent)).Select(row => pending ? LastColumnName(row) : row.Raw(NameField(row)) ?? LastColumnName(row)).ToList();
                    // The keys are captured before the new key is added, so undo restores the list
                    // without it.
                    var state = new ForeignKeysState(table);
                    // Both ends are named through KeyTableName, each by the name this key sees for
                    // it.
                    var key = new SQLForeignKey("", parent.Schema ?? "", KeyTableName(svc, table, parent), references, table.Schema ?? "", KeyTableName(svc, table, table), child, operation.OnUpdate, operation.OnDelete) { WillInsert = true };
                    table.ForeignKeys.Add(key);
                    svc.AddUndoStack(ForeignKeysChange(svc, table, state));
                    return table;
                }
                default:
                {
                    var table = LiveTable(operation.Table, context);
                    var keys = table.ForeignKeys.Where(key => !key.WillDelete).ToList();
                    // The key is picked among the keys not marked for deletion by the same
                    // ForeignKeyIndex rules the check used on the draft.
                    var key = keys[ForeignKeyIndex(keys.Select(key => (key.ConstraintName ?? "", (key.EditedForeignKey ?? key).ChildColumns.ToList())).ToList(), operation.KeyName, operation.DropColumns, table.LastName)];
                    var state = new ForeignKeysState(table);
                    // A new key is removed outright. A committed key is marked for deletion, and
                    // its pending edit is dropped.
                    if (key.WillInsert)
                    {
                        table.ForeignKeys.RemoveAll(other => other == key);
                    }
                    else
                    {
                        key.WillDelete = true;
                        key.EditedForeignKey = null;
                    }
                    svc.AddUndoStack(ForeignKeysChange(svc, table, state));
                    return table;
                }
            }
        }

        // One column from its spec: its name and type, its nullability, default and comment where
        // the row has the fields. Notes what the driver can't take.
        private static void Fill(RowInterface row, ColumnSpec spec, string table, List<string> notes)
        {
            // Name and type go through the same Set as the other fields, so a field the row lacks
            // is skipped silently.
            Set(row, NameField(row), spec.Name);
            Set(row, TypeField(row), spec.Type);
            if (spec.Nullable is bool nullable)
            {
                if (!HasField(row, "is_nullable"))
                {
                    notes.Add(table + "." + spec.Name + ": this driver's structure has no nullable field.");
                }
                Set(row, "is_nullable", nullable ? "YES" : "NO");
            }
            if (spec.Default is DefaultChange change)
            {
                if (!HasField(row, "column_default"))
                {
                    notes.Add(table + "." + spec.Name + ": this driver's structure has no default field.");
                }
                var (value, constant) = DefaultFields(change);
                Set(row, "column_default", value, constant);
            }
            // An empty comment is left unset on a new column, whereas update_column treats it as
            // clearing the comment.
            if (spec.Comment is string comment && comment.Length > 0)
            {
                if (!HasField(row, "comment"))
                {
                    notes.Add(table + "." + spec.Name + ": comments can't be set here on this table.");
                }
                Set(row, "comment", comment);
            }
        }

        // The column_default field's text and constant for a default: a value is text, an expression or none a constant.
        private static (string Value, string Constant) DefaultFields(DefaultChange change)
        {
            switch (change.Kind)
            {
                case DefaultKind.Value:
                    // Example: default "0" is stored as text, default_expression CURRENT_TIMESTAMP
                    // as a constant, and drop_default as the constant NULL.
                    return (change.Text, null);
                case DefaultKind.Expression:
                    return (null, change.Text);
                default:
                    return (null, "NULL");
            }
        }

        /// <summary>
        /// Writes one field of a row when the row has that field. A constant wins over the value,
        /// and a null value is written as an empty string.
        /// </summary>
        private static void Set(RowInterface row, string field, string value, string constant = null)
        {
            if (!HasField(row, field))
            {
                return;
            }
            if (constant != null)
            {
                row.UpdateConstant(constant, field);
            }
            else
            {
                row.Update(field, value ?? "");
            }
        }

        // Whether a key of owner that points to table sees the table's pending names: always when
        // either is new; for the owner itself, its columns but not its name; otherwise when the
        // table comes before the owner in the connection's tables.
        private static bool KeySeesPending(DatabaseService databaseSv, SQLItem owner, SQLItem table, bool name)
        {
            if (owner.WillInsert || table.WillInsert)
            {
                return true;
            }
            if (owner == table)
            {
                return !name;
            }
            // The order of the connection's tables decides. Example: with tables [A, B], a key on
            // B that points to A sees A's pending names, but a key on A that points to B doesn't.
            // If either table is missing from the list, the result is false.
            var tables = databaseSv.Tables;
            var ownerIndex = tables.FindIndex(item => item == owner);
            var tableIndex = tables.FindIndex(item => item == table);
            return tableIndex >= 0 && tableIndex < ownerIndex;
        }

        // The name a key of owner gives table: its pending name where the key sees it, else its original one.
        internal static string KeyTableName(DatabaseService databaseSv, SQLItem owner, SQLItem table)
        {
            // Example: orders is renamed to purchases and not yet committed. A key of a table
            // listed after orders names it purchases, a key of a table listed before names it
            // orders, and a key of orders itself still uses orders.
            return KeySeesPending(databaseSv, owner, table, true) ? table.LastName : table.Name;
        }

        // After a table was renamed by hand, renames the new keys that name it and groups the edits
        // since mark into one undo step.
        internal static void RenamePendingKeysByHand(DatabaseService databaseSv, SQLItem table, string oldName, int mark)
        {
            // Acts only for items whose Type is exactly "table", and only when the name really
            // changed.
            if (table.Type != "table" || oldName == table.LastName)
            {
                return;
            }
            RenamePendingKeys(databaseSv, table, oldName, table.LastName);
            // mark is the undo count taken before the rename, so the rename and the key edits undo
            // as one step.
            databaseSv.GroupUndoStack(mark);
        }

        // Renames a table in the new foreign keys that see its pending name, as their own table or as their parent.
        private static void RenamePendingKeys(DatabaseService databaseSv, SQLItem table, string oldName, string newName)
        {
            var schema = table.Schema ?? "";
            // Every key touched is recorded before its first change, so a single undo entry
            // restores them all.
            var state = new KeyNamesState();
            foreach (var owner in databaseSv.Tables)
            {
                if (!KeySeesPending(databaseSv, owner, table, true))
                {
                    continue;
                }
                foreach (var key in owner.ForeignKeys.Where(key => key.WillInsert))
                {
                    // own means the key belongs to the renamed table and names it as its child;
                    // parent means the key points at the table. A key of a table that points to
                    // itself can be both.
                    var own = owner == table && key.ChildSchema == schema && key.ChildName == oldName;
                    var parent = key.ParentSchema == schema && key.ParentName == oldName;
                    if (own || parent)
                    {
                        state.Add(key);
                        if (own)
                        {
                            key.ChildName = newName;
                        }
                        if (parent)
                        {
                            key.ParentName = newName;
                        }
                    }
                }
            }
            // No undo entry is added when no key named the table.
            if (!state.IsEmpty)
            {
                databaseSv.AddUndoStack(KeyNamesChange(databaseSv, state));
            }
        }

        // The same for a renamed column: in the table's own new keys, and in the new keys that point
        // to it and see its pending columns.
        private static void RenamePendingKeyColumns(DatabaseService databaseSv, SQLItem table, string oldName, string newName)
        {
            var schema = table.Schema ?? "";
            var state = new KeyNamesState();
            foreach (var owner in databaseSv.Tables)
            {
                // A key that points at the table names it as KeyTableName gives, so the parent
                // test compares against that name.
                var pending = KeySeesPending(databaseSv, owner, table, false);
                var ownerName = KeyTableName(databaseSv, owner, table);
                foreach (var key in owner.ForeignKeys.Where(key => key.WillInsert))
                {
                    // A table's own new keys follow its column rename whatever order the tables
                    // are in. Keys of other tables that point at it follow only when they see its
                    // pending columns.
                    var own = owner == table && key.ChildColumns.Contains(oldName);
                    var parent = pending && key.ParentSchema == schema && key.ParentName == ownerName && key.ParentColumns.Contains(oldName);
                    if (own || parent)
                    {
                        state.Add(key);
                        if (own)
                        {
                            key.ChildColumns = key.ChildColumns.Select(column => column == oldName ? newName : column).ToList();
                        }
                        if (parent)
                        {
                            key.ParentColumns = key.ParentColumns.Select(column => column == oldName ? newName : column).ToList();
                        }
                    }
                }
            }
            if (!state.IsEmpty)
            {
                databaseSv.AddUndoStack(KeyNamesChange(databaseSv, state));
            }
        }

        private sealed class KeyNamesState
        {
            /// <summary>
            /// Per key: the child and parent table names and copies of both column lists, as they
            /// were when Add was called.
            /// </summary>
            private readonly List<(SQLForeignKey Key, string Child, string Parent, List<string> ChildColumns, List<string> ParentColumns)> _keys = new List<(SQLForeignKey, string, string, List<string>, List<string>)>();

            public bool IsEmpty => _keys.Count == 0;

            public void Add(SQLForeignKey key)
            {
                _keys.Add((key, key.ChildName, key.ParentName, key.ChildColumns.ToList(), key.ParentColumns.ToList()));
            }

            /// <summary>
            /// Puts every recorded key back, and returns the state the keys had just before, so
            /// that the caller can build the opposite step.
            /// </summary>
            public KeyNamesState Restore()
            {
                var previous = new KeyNamesState();
                foreach (var (key, child, parent, children, parents) in _keys)
                {
                    previous.Add(key);
                    key.ChildName = child;
                    key.ParentName = parent;
                    key.ChildColumns = children.ToList();
                    key.ParentColumns = parents.ToList();
                }
                return previous;
            }
        }

        /// <summary>
        /// An undo entry tied to no table. Running it restores the keys, refreshes the diagram and
        /// returns the entry that redoes the change; that entry in turn returns the undo again.
        /// </summary>
        private static StateChangeObject KeyNamesChange(DatabaseService databaseSv, KeyNamesState state)
        {
            return new StateChangeObject(null, () =>
            {
                var previous = state.Restore();
                databaseSv.NotifyItemModelChanged();
                return KeyNamesChange(databaseSv, previous);
            });
        }

        // A table's foreign keys as they stand, to put back when an operation that changed them is undone.
        private sealed class ForeignKeysState
        {
            private readonly List<SQLForeignKey> Keys;
            private readonly List<(bool Deleted, SQLForeignKey Edited)> Flags;

            /// <summary>
            /// Records the list of keys and, for each key, its WillDelete and EditedForeignKey. No
            /// other field of a key is recorded here.
            /// </summary>
            public ForeignKeysState(SQLItem table)
            {
                Keys = table.ForeignKeys.ToList();
                Flags = Keys.Select(key => (key.WillDelete, key.EditedForeignKey)).ToList();
            }

            public void Restore(SQLItem table)
            {
                // Restores from a fresh copy, so the stored list itself is never handed to the
                // table.
                table.ForeignKeys = Keys.ToList();
                for (var index = 0; index < Keys.Count; index++)
                {
                    Keys[index].WillDelete = Flags[index].Deleted;
                    Keys[index].EditedForeignKey = Flags[index].Edited;
                }
            }
        }

        /// <summary>
        /// Works like KeyNamesChange, but tied to the table. The current keys are captured before
        /// restoring, which gives the step back.
        /// </summary>
        private static StateChangeObject ForeignKeysChange(DatabaseService databaseSv, SQLItem table, ForeignKeysState state)
        {
            return new StateChangeObject(table, () =>
            {
                var previous = new ForeignKeysState(table);
                state.Restore(table);
                databaseSv.NotifyItemModelChanged();
                return ForeignKeysChange(databaseSv, table, previous);
            });
        }

        // Applies the proposal to the live tables: all the checks first, nothing changed if one fails.
        // The tables are changed in place, as though the user had done each step, and their edits go
        // to the diagram's undo history.
        private static Dictionary<string, object> Apply(Dictionary<string, object> arguments, Context context)
        {
            // Refused before any decoding when operations is missing, isn't an array, or is empty.
            if (!(arguments.TryGetValue("operations", out var value) && value is List<object> raw && raw.Count > 0))
            {
                throw new Failure("operations must be an array of objects, each with an op.");
            }
            if (!context.Database.HasTableColumn)
            {
                throw new Failure("Tables on this driver can't be changed from the diagram.");
            }
            // Athena is refused as read-only even when its driver reports table columns.
            if (context.Database.Driver() == SQLDriver.Athena)
            {
                throw new Failure("This connection is read-only.");
            }
            // While the diagram loads, its tables may not have their columns yet.
            if (context.Diagram.IsBusy)
            {
                throw new Failure("The diagram is loading: wait for it, then try again.");
            }
            var operations = new List<Operation>();
            for (var index = 0; index < raw.Count; index++)
            {
                // The op text, or ? when the operation isn't an object with a string op. It is
                // used only to label an error.
                var name = raw[index] is Dictionary<string, object> values && values.TryGetValue("op", out var op) && op is string text ? text : "?";
                try
                {
                    operations.Add(ReadOperation(raw[index]));
                }
                catch (Failure e)
                {
                    // Operation numbers in messages start at 1. Example: a bad second operation
                    // gives "operation 2 (add_columns): " followed by the reason.
                    throw new Failure("operation " + (index + 1) + " (" + name + "): " + e.Message);
                }
            }
            // All the checks first, nothing changed: each against the proposal so far. The tables then
            // take the edits in place: new tables added, the others edited as the user would.
            var draft = new Draft(context.Tables, context.Diagram.AssistantTables);
            // The draft starts from the same tables ApplyLive will edit, and every Check changes
            // it, so operation 3 is checked against the tables as operations 1 and 2 leave them.
            for (var index = 0; index < operations.Count; index++)
            {
                try
                {
                    Check(operations[index], draft, context);
                }
                catch (Failure e)
                {
                    // No table has been edited yet at this point, which is why the message says
                    // nothing was changed.
                    throw new Failure("operation " + (index + 1) + " (" + OperationNames[operations[index].Kind] + "): " + e.Message + " Nothing was changed.");
                }
            }
            var all = new List<SQLItem>();
            var created = new List<SQLItem>();
            var notes = new List<string>();
            // Every undo entry from here on is grouped into one step, whether the loop finishes or
            // stops part way.
            var mark = context.DatabaseSv.UndoStackCount;
            // The diagram's pending-change sync is suppressed for the whole loop. The suppression
            // ends when the block is left, whether on success or by a Failure.
            using (context.Diagram.SuppressPendingDatabaseChangeSync())
            {
                for (var index = 0; index < operations.Count; index++)
                {
                    var operation = operations[index];
                    try
                    {
                        var table = ApplyLive(operation, context, notes);
                        // Each table is reported once, in the order it was first touched, even
                        // when several operations edit it.
                        if (!all.Any(item => item == table))
                        {
                            all.Add(table);
                        }
                        if (operation.Kind == 0)
                        {
                            created.Add(table);
                        }
                    }
                    catch (Failure e)
                    {
                        // The operations before it stay applied, as one undo step, and the diagram shows them.
                        context.DatabaseSv.GroupUndoStack(mark);
                        context.Diagram.AssistantDidApply(all, created);
                        // index is also the number of operations applied before the failing one.
                        // Example: a failure in operation 3 ends with "The 2 before it were
                        // applied."
                        throw new Failure("operation " + (index + 1) + " (" + OperationNames[operation.Kind] + "): " + e.Message + " The " + index + " before it were applied.");
                    }
                }
            }
            // Makes one undo step of the whole proposal, then tells the diagram which tables
            // changed and which are new.
            context.DatabaseSv.GroupUndoStack(mark);
            context.Diagram.AssistantDidApply(all, created);
            var result = new Dictionary<string, object>
            {
                { "applied", operations.Count },
                { "tables", all.Select(table => table.LastName).ToList() },
                { "pending", PendingNote }
            };
            if (notes.Count > 0)
            {
                result["notes"] = notes;
            }
            return result;
        }

        // ----- Decoding one operation -----

        private static Operation ReadOperation(object value)
        {
            // Decodes one operation and checks only its own shape: which keys are required and
            // what type they take. Whether the tables and columns exist is left to Check.
            var values = value as Dictionary<string, object>;
            if (values is null)
            {
                throw new Failure("Each operation must be an object with an op.");
            }
            // op is trimmed but matched with case, so Create_Table is refused.
            switch (Text(Value(values, "op")))
            {
                case "create_table":
                {
                    // columns and primary_key are both optional here. An empty primary_key is
                    // allowed and means no key.
                    var operation = new Operation { Kind = 0, Table = Required(values, "table") };
                    if (Value(values, "columns") is object columns)
                    {
                        operation.Columns = ColumnSpecs(columns);
                    }
                    operation.PrimaryKey = NameList(Value(values, "primary_key"), "primary_key", true);
                    return operation;
                }
                case "rename_table":
                    return new Operation { Kind = 1, Table = Required(values, "table"), NewName = Required(values, "new_name") };
                case "add_columns":
                    return new Operation { Kind = 2, Table = Required(values, "table"), Columns = ColumnSpecs(Value(values, "columns")) };
                case "update_column":
                {
                    var change = new ColumnChange
                    {
                        NewName = OptionalText(Value(values, "new_name")),
                        Type = OptionalText(Value(values, "type")),
                        Nullable = Bool(Value(values, "nullable"), "nullable"),
                        Default = ReadDefault(values),
                        Comment = Value(values, "comment") as string
                    };
                    // The change is read before table and column, so an empty change is reported
                    // before a missing table or column.
                    if (change.IsEmpty)
                    {
                        throw new Failure("Give what to change: new_name, type, nullable, default, default_expression, drop_default or comment.");
                    }
                    return new Operation { Kind = 3, Table = Required(values, "table"), Column = Required(values, "column"), Change = change };
                }
                case "drop_column":
                    return new Operation { Kind = 4, Table = Required(values, "table"), Column = Required(values, "column") };
                case "set_primary_key":
                {
                    // Unlike create_table, set_primary_key requires primary_key, and [] is the way
                    // to remove the key.
                    var primaryKey = NameList(Value(values, "primary_key"), "primary_key", true) ?? throw new Failure("Give primary_key: its columns, or [] for none.");
                    return new Operation { Kind = 5, Table = Required(values, "table"), PrimaryKey = primaryKey };
                }
                case "add_foreign_key":
                {
                    var key = NameList(Value(values, "key_columns"), "key_columns", false);
                    var references = NameList(Value(values, "references_columns"), "references_columns", false);
                    if (key is null || references is null)
                    {
                        throw new Failure("Give key_columns and references_columns.");
                    }
                    // Columns pair up by position, so both lists must have the same length.
                    // Example: key_columns [a, b] with references_columns [x] is refused.
                    if (key.Count != references.Count)
                    {
                        throw new Failure("key_columns and references_columns must have as many names.");
                    }
                    return new Operation
                    {
                        Kind = 6,
                        Table = Required(values, "table"),
                        KeyColumns = key,
                        Parent = Required(values, "references_table"),
                        ParentColumns = references,
                        OnDelete = ReferentialAction(Value(values, "on_delete"), "on_delete"),
                        OnUpdate = ReferentialAction(Value(values, "on_update"), "on_update")
                    };
                }
                case "drop_foreign_key":
                {
                    // A blank name counts as not given.
                    var name = OptionalText(Value(values, "name"));
                    var key = NameList(Value(values, "key_columns"), "key_columns", false);
                    if (name is null && key is null)
                    {
                        throw new Failure("Give the key's name, or its key_columns.");
                    }
                    return new Operation { Kind = 7, Table = Required(values, "table"), KeyName = name, DropColumns = key };
                }
                default:
                    throw new Failure("op must be one of " + string.Join(", ", OperationNames) + ".");
            }
        }

        private static object Value(Dictionary<string, object> values, string key)
        {
            // A missing key reads as null, the same as a null value.
            return values.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// columns must be a non-empty array, and names must be unique ignoring case. Example: [id,
        /// ID] is refused, because ID is given twice.
        /// </summary>
        private static List<ColumnSpec> ColumnSpecs(object value)
        {
            if (!(value is List<object> raw && raw.Count > 0))
            {
                throw new Failure("columns must be a non-empty array of columns, each with name and type.");
            }
            var columns = raw.Select(ReadColumnSpec).ToList();
            CheckUnique(columns.Select(spec => spec.Name));
            return columns;
        }

        /// <summary>
        /// Name and type are trimmed and must be non-empty. A value that isn't a string reads as
        /// empty and is refused.
        /// </summary>
        private static ColumnSpec ReadColumnSpec(object value)
        {
            if (!(value is Dictionary<string, object> values))
            {
                throw new Failure("A column must be an object with name and type.");
            }
            var name = Text(Value(values, "name"));
            if (name.Length == 0)
            {
                throw new Failure("A column needs a name.");
            }
            var type = Text(Value(values, "type"));
            if (type.Length == 0)
            {
                throw new Failure("The column " + name + " needs a type.");
            }
            return new ColumnSpec
            {
                Name = name,
                Type = type,
                Nullable = Bool(Value(values, "nullable"), "nullable"),
                Default = ReadDefault(values),
                Comment = Value(values, "comment") as string
            };
        }

        // A column's default from the call: default is its value (a text, number or boolean), default_expression its SQL expression, drop_default true removes it.
        private static DefaultChange ReadDefault(Dictionary<string, object> values)
        {
            // A key counts as given only when its value isn't null, and at most one of the three
            // may be given. Example: default and drop_default together are refused.
            var given = new[] { "default", "default_expression", "drop_default" }.Where(key => Value(values, key) != null).ToList();
            if (given.Count > 1)
            {
                throw new Failure("Give one of " + string.Join(", ", given) + ".");
            }
            // drop_default false on its own asks for nothing and ends as no change.
            if (Bool(Value(values, "drop_default"), "drop_default") == true)
            {
                return new DefaultChange(DefaultKind.Null);
            }
            // A blank default_expression is treated as absent.
            if (OptionalText(Value(values, "default_expression")) is string expression)
            {
                return new DefaultChange(DefaultKind.Expression, expression);
            }
            if (Value(values, "default") is object value)
            {
                // Numbers and booleans are turned into text, while arrays and objects are refused.
                return Scalar(value) is string text ? new DefaultChange(DefaultKind.Value, text) : throw new Failure("default must be a string, number, boolean or null.");
            }
            return null;
        }

        /// <summary>
        /// A required text, trimmed. A missing, blank or non-string value gives the message "Give "
        /// plus the key.
        /// </summary>
        private static string Required(Dictionary<string, object> values, string key)
        {
            var value = Text(Value(values, key));
            if (value.Length == 0)
            {
                throw new Failure("Give " + key + ".");
            }
            return value;
        }

        /// <summary>
        /// Anything but a string reads as empty text, and strings are trimmed.
        /// </summary>
        private static string Text(object value)
        {
            return ((value as string) ?? "").Trim();
        }

        private static string OptionalText(object value)
        {
            var text = Text(value);
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// Numbers are written with the invariant culture, so 1.5 stays 1.5 whatever the machine's
        /// locale. Booleans become lowercase true or false.
        /// </summary>
        private static string Scalar(object value)
        {
            switch (value)
            {
                case string text:
                    return text;
                case bool flag:
                    return flag ? "true" : "false";
                case IFormattable number:
                    return number.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        /// <summary>
        /// null when the value wasn't given. A boolean is accepted, and so are the strings true and
        /// false in any case; anything else is a Failure.
        /// </summary>
        private static bool? Bool(object value, string key)
        {
            if (value is null)
            {
                return null;
            }
            switch (value)
            {
                case bool flag:
                    return flag;
                case string text when text.ToLowerInvariant() == "true" || text.ToLowerInvariant() == "false":
                    return text.ToLowerInvariant() == "true";
            }
            throw new Failure(key + " must be true or false.");
        }

        /// <summary>
        /// null means the key wasn't given, so callers can tell a missing list from an empty one.
        /// Every entry must be a string that isn't blank, and entries are trimmed.
        /// </summary>
        private static List<string> NameList(object value, string key, bool allowEmpty)
        {
            if (value is null)
            {
                return null;
            }
            if (!(value is List<object> raw))
            {
                throw new Failure(key + " must be an array of column names.");
            }
            var names = raw.Select(Text).ToList();
            if (names.Any(name => name.Length == 0))
            {
                throw new Failure(key + " must be an array of column names.");
            }
            if (names.Count == 0 && !allowEmpty)
            {
                throw new Failure(key + " can't be empty.");
            }
            return names;
        }

        /// <summary>
        /// Blank text means NO ACTION. Other text is uppercased and must be listed. Example:
        /// cascade becomes CASCADE, while "set  null" with two spaces is refused.
        /// </summary>
        private static string ReferentialAction(object value, string key)
        {
            var action = Text(value).ToUpperInvariant();
            if (action.Length == 0)
            {
                return "NO ACTION";
            }
            if (!ReferentialActions.Contains(action))
            {
                throw new Failure(key + " must be one of " + string.Join(", ", ReferentialActions) + ".");
            }
            return action;
        }

        // ----- Checking against the diagram -----

        // Checks the operation against the proposal so far; an error leaves the proposal untouched.
        private static void Check(Operation operation, Draft draft, Context context)
        {
            switch (operation.Kind)
            {
                case 0:
                {
                    // The name is compared ignoring case, against views as well as tables.
                    if (draft.HasTable(operation.Table))
                    {
                        throw new Failure("A table named " + operation.Table + " is already on the diagram.");
                    }
                    if (!context.Database.CanCreateTable)
                    {
                        throw new Failure("MelsaVel can't create tables on this driver.");
                    }
                    // Without columns, the draft assumes a single id column.
                    var names = operation.Columns?.Select(column => column.Name).ToList() ?? new List<string> { "id" };
                    CheckUnique(names);
                    // Without columns the table starts with the driver's id column, its primary key unless one is given.
                    var primary = (operation.PrimaryKey ?? new List<string>()).Select(column => Column(column, names, operation.Table)).ToList();
                    // The default [id] key is used only when neither columns nor primary_key was
                    // given. Given columns without a primary_key leave no key. Example: columns
                    // [id, name] alone give the draft an empty key.
                    draft.Tables.Add(new DraftTable(operation.Table, names, operation.Columns != null || operation.PrimaryKey != null ? primary : new List<string> { "id" }));
                    break;
                }
                case 1:
                {
                    var table = draft.Table(operation.Table);
                    if (draft.HasTable(operation.NewName, table))
                    {
                        throw new Failure("A table named " + operation.NewName + " is already on the diagram.");
                    }
                    // Later operations must use the new name, because Draft.Table no longer finds
                    // the old one.
                    table.Name = operation.NewName;
                    break;
                }
                case 2:
                {
                    var table = LoadedTable(operation.Table, draft);
                    foreach (var column in operation.Columns)
                    {
                        // Each new name is compared, ignoring case, against the columns so far,
                        // including the ones this same operation added before it.
                        if (table.Columns.Any(name => string.Equals(name, column.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            throw new Failure(table.Name + " already has a column named " + column.Name + ".");
                        }
                        table.Columns.Add(column.Name);
                    }
                    break;
                }
                case 3:
                {
                    var table = LoadedTable(operation.Table, draft);
                    var name = Column(operation.Column, table.Columns, table.Name);
                    var newName = operation.Change.NewName;
                    // Only renames change the draft. Changes of type, nullable, default and
                    // comment aren't tracked in it.
                    if (newName != null && table.Columns.IndexOf(name) is int renamed && renamed >= 0)
                    {
                        // The column itself is left out of the comparison, so changing only the
                        // case of its name is allowed.
                        if (table.Columns.Any(other => other != name && string.Equals(other, newName, StringComparison.OrdinalIgnoreCase)))
                        {
                            throw new Failure(table.Name + " already has a column named " + newName + ".");
                        }
                        table.Columns[renamed] = newName;
                        // The draft key follows the rename, so a later set_primary_key or
                        // drop_column still matches it.
                        table.PrimaryKey = table.PrimaryKey.Select(column => column == name ? newName : column).ToList();
                    }
                    break;
                }
                case 4:
                {
                    var table = LoadedTable(operation.Table, draft);
                    var name = Column(operation.Column, table.Columns, table.Name);
                    // Column returns the stored spelling, so an exact comparison removes the right
                    // entry.
                    table.Columns.RemoveAll(column => column == name);
                    table.PrimaryKey.RemoveAll(column => column == name);
                    break;
                }
                case 5:
                {
                    var table = LoadedTable(operation.Table, draft);
                    // Duplicates are checked on the names as given, before they are resolved to
                    // columns.
                    CheckUnique(operation.PrimaryKey);
                    var key = operation.PrimaryKey.Select(column => Column(column, table.Columns, table.Name)).ToList();
                    table.PrimaryKey = key;
                    break;
                }
                case 6:
                {
                    if (!ForeignKeyDrivers.Contains(context.Database.Driver()))
                    {
                        throw new Failure("MelsaVel can't add foreign keys on this driver.");
                    }
                    var table = LoadedTable(operation.Table, draft);
                    var parent = LoadedTable(operation.Parent, draft);
                    var childNames = operation.KeyColumns.Select(column => Column(column, table.Columns, table.Name)).ToList();
                    // Parent columns are only checked to exist; ReadOperation already matched
                    // their count to the key columns.
                    foreach (var column in operation.ParentColumns)
                    {
                        Column(column, parent.Columns, parent.Name);
                    }
                    // A key on the same child columns, in the same order and ignoring case, is
                    // refused.
                    if (table.ForeignKeys.Any(key => SameColumns(key.Child, childNames)))
                    {
                        throw new Failure(table.Name + " already has a foreign key on (" + string.Join(", ", childNames) + ").");
                    }
                    // Recorded without a name, so a drop of this key in the same proposal must
                    // give key_columns.
                    table.ForeignKeys.Add(("", childNames));
                    break;
                }
                default:
                {
                    // Dropping a key needs no loaded columns, so draft.Table is used rather than
                    // LoadedTable.
                    var table = draft.Table(operation.Table);
                    var index = ForeignKeyIndex(table.ForeignKeys, operation.KeyName, operation.DropColumns, table.Name);
                    table.ForeignKeys.RemoveAt(index);
                    break;
                }
            }
        }

        // The table as the connection sees it, with the columns a change of it needs.
        private static DraftTable LoadedTable(string name, Draft draft)
        {
            var table = draft.Table(name);
            if (!table.ColumnsLoaded)
            {
                throw new Failure("MelsaVel hasn't read the columns of " + table.Name + " yet: wait for the diagram to load, then try again.");
            }
            return table;
        }

        /// <summary>
        /// Compares names with their case lowered, and reports the first repeated name in the
        /// spelling it was given.
        /// </summary>
        private static void CheckUnique(IEnumerable<string> names)
        {
            var seen = new HashSet<string>();
            foreach (var name in names)
            {
                if (!seen.Add(name.ToLowerInvariant()))
                {
                    throw new Failure(name + " is given twice.");
                }
            }
        }

        // A column, table or key asked for by name: matched exactly if it can be, else the only
        // one that matches ignoring case.
        private static int? Match(string name, IReadOnlyList<string> names)
        {
            // Example: with names [Users, users], users matches index 1 exactly, but USERS matches
            // both ignoring case and gives null, so the request is refused.
            for (var index = 0; index < names.Count; index++)
            {
                if (names[index] == name)
                {
                    return index;
                }
            }
            var matching = Enumerable.Range(0, names.Count).Where(index => string.Equals(names[index], name, StringComparison.OrdinalIgnoreCase)).ToList();
            return matching.Count == 1 ? matching[0] : (int?)null;
        }

        /// <summary>
        /// Returns the name as stored, not as asked, so later comparisons can be exact.
        /// </summary>
        private static string Column(string name, IReadOnlyList<string> names, string table)
        {
            return Match(name, names) is int index ? names[index] : throw new Failure(table + " has no column named " + name + ".");
        }

        /// <summary>
        /// Order matters: (a, b) and (b, a) are different keys.
        /// </summary>
        private static bool SameColumns(List<string> left, List<string> right)
        {
            return left.Select(name => name.ToLowerInvariant()).SequenceEqual(right.Select(name => name.ToLowerInvariant()));
        }

        /// <summary>
        /// Narrows the keys by name, ignoring case, and by child columns, each only when given;
        /// when both are given, both must hold. Exactly one key must remain.
        /// </summary>
        private static int ForeignKeyIndex(List<(string Name, List<string> Child)> keys, string name, List<string> columns, string table)
        {
            var matching = Enumerable.Range(0, keys.Count).ToList();
            if (name != null)
            {
                matching = matching.Where(index => string.Equals(keys[index].Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (columns != null)
            {
                matching = matching.Where(index => SameColumns(keys[index].Child, columns)).ToList();
            }
            if (matching.Count == 0)
            {
                throw new Failure(table + " has no such foreign key. diagram_get lists its keys.");
            }
            if (matching.Count > 1)
            {
                throw new Failure(table + " has " + matching.Count + " such foreign keys: give its name.");
            }
            return matching[0];
        }

        /// <summary>
        /// The field name is compared exactly, with case.
        /// </summary>
        private static bool HasField(RowInterface row, string field)
        {
            return row.AllColumns.Any(column => column.Name == field);
        }

        /// <summary>
        /// Gives column_name unless the row has name but no column_name. A row with neither gets
        /// column_name, which Set then skips.
        /// </summary>
        private static string NameField(RowInterface row)
        {
            return HasField(row, "column_name") || !HasField(row, "name") ? "column_name" : "name";
        }

        /// <summary>
        /// Gives data_type unless the row has type but no data_type. A row with neither gets
        /// data_type.
        /// </summary>
        private static string TypeField(RowInterface row)
        {
            return HasField(row, "data_type") || !HasField(row, "type") ? "data_type" : "type";
        }

        /// <summary>
        /// Reads the current name from column_name, falling back to name when that gives null, and
        /// to an empty string when both do.
        /// </summary>
        private static string LastColumnName(RowInterface row)
        {
            return row.LastRaw("column_name") ?? row.LastRaw("name") ?? "";
        }

        /// <summary>
        /// The first of data_type, column_type and type whose current value isn't null, or an empty
        /// string.
        /// </summary>
        private static string LastColumnType(RowInterface row)
        {
            return row.LastRaw("data_type") ?? row.LastRaw("column_type") ?? row.LastRaw("type") ?? "";
        }
    }
}
