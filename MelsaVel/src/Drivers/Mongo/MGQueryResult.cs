/*
 * Turns MongoDB replies into the shared row-and-column result shape. The constructor fixes the
 * columns for database and collection listings, which GetDatabaseRows and GetCollectionRows then
 * fill from native string lists. Document results arrive one at a time through SetRows or Apply;
 * DiscoverColumns grows a name-to-column map that callers keep across calls, and
 * MGQueryResultRow.Create turns each document into a compact or dictionary-backed row.
 * ReadWriteReply reads a write command's reply and records which operation positions the server
 * confirmed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.Mongo
{
    class MGQueryResult : QueryResultInterface
    {
        /// <summary>
        /// Kept for CollectionName and as the fallback command text in ReadWriteReply.
        /// </summary>
        private readonly QueryParams Query;
        private readonly bool UseCompactRows;
        /// <summary>
        /// Starts at -1 so that the first call to CompactBuilderForCurrentSchema always builds a
        /// builder, since Columns.Count is never negative.
        /// </summary>
        private int CompactSchemaColumnCount = -1;
        private CompactRowBuilder CompactRows;
        /// <summary>
        /// Every discovered column is added here and every document row is attached to it.
        /// </summary>
        private readonly SparseRowColumns DocumentColumns = new SparseRowColumns();
        public int Status { get; set; }
        public int RecordsAffected { get; private set; }
        public string Message { get; set; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; set; }
        /// <summary>
        /// Zero-based positions in the command's documents, updates or deletes array whose write
        /// the reply confirmed; only ReadWriteReply adds to it.
        /// </summary>
        internal HashSet<int> ConfirmedWriteIndexes { get; } = new HashSet<int>();
        public long StartTime { get; set; }
        public long EndTime { get; set; }

        public MGQueryResult(QueryParams q)
        {
            Status = 1;
            RecordsAffected = 0;
            Message = "";
            Rows = new List<RowInterface>();
            Columns = GetColumns(q);
            Query = q;
            UseCompactRows = q.UseCompactRows;
        }

        /// <summary>
        /// Confirms positions only when the reply has ok equal to 1, has no write concern error,
        /// reports a count n, and gives exactly one in-range index for each write error. Error text
        /// is still stored in Message even when confirmation is abandoned.
        /// </summary>
        internal void ReadWriteReply(string raw, string commandText = null)
        {
            if (raw == null || raw.Length == 0) return;

            // An explicit commandText takes precedence over the query's own raw text, so a caller
            // can check a reply against a different command body.
            using var command = JsonDocument.Parse(commandText ?? Query.Raw);
            var root = command.RootElement;
            // Insert, update and delete commands keep their operations under documents, updates
            // and deletes. Any other command, or a missing or non-array list, returns before the
            // reply is parsed.
            var operationListName = root.TryGetProperty("insert", out _) ? "documents" :
                root.TryGetProperty("update", out _) ? "updates" :
                root.TryGetProperty("delete", out _) ? "deletes" : null;
            if (operationListName == null || !root.TryGetProperty(operationListName, out var operations) ||
                operations.ValueKind != JsonValueKind.Array) return;

            using var document = JsonDocument.Parse(raw);
            var reply = document.RootElement;
            // A write concern error returns at once, so no position is confirmed even if the
            // writes themselves succeeded.
            if (reply.TryGetProperty("writeConcernError", out var concern))
            {
                Status = 1;
                Message = "MongoDB could not confirm this write. Check the stored data before retrying. " + concern;
                return;
            }

            // A reply with ok equal to 1 but no n count is treated as unacknowledged and confirms
            // nothing.
            if (!reply.TryGetProperty("n", out _) && reply.TryGetProperty("ok", out var okOnly) && okOnly.GetDouble() == 1)
            {
                Status = 1;
                Message = "MongoDB returned an unacknowledged write. Check the stored data before retrying.";
                return;
            }

            var failedIndexes = new HashSet<int>();
            var errorMessages = new List<string>();
            if (reply.TryGetProperty("writeErrors", out var errors) && errors.ValueKind == JsonValueKind.Array)
            {
                foreach (var error in errors.EnumerateArray())
                {
                    // An error without an index is still counted in errorMessages but not in
                    // failedIndexes, which makes the counts differ below and blocks confirmation.
                    // A repeated index has the same effect because the set keeps one copy.
                    if (error.TryGetProperty("index", out var index)) failedIndexes.Add(index.GetInt32());
                    errorMessages.Add(error.ToString());
                }
            }

            if (errorMessages.Count > 0)
            {
                Status = 1;
                Message = string.Join("\n", errorMessages);
            }

            if (!reply.TryGetProperty("ok", out var ok) || ok.GetDouble() != 1) return;
            if (errorMessages.Count != failedIndexes.Count ||
                failedIndexes.Any(index => index < 0 || index >= operations.GetArrayLength())) return;

            // The batch counts as ordered unless ordered is explicitly false, and only when
            // something failed. Example: 5 ordered operations failing at index 2 confirm 0 and 1.
            // The same failure unordered confirms 0, 1, 3 and 4. With no failures all 5 are
            // confirmed.
            var ordered = !(command.RootElement.TryGetProperty("ordered", out var ordering) &&
                ordering.ValueKind == JsonValueKind.False) && failedIndexes.Count > 0;
            var successCount = ordered ? failedIndexes.Min() : operations.GetArrayLength();
            for (var index = 0; index < successCount; index++)
            {
                if (!failedIndexes.Contains(index)) ConfirmedWriteIndexes.Add(index);
            }
        }

        /// <summary>
        /// Branches are tried in order: documents, then printed lines, then a database switch, then
        /// scalar rows. Only the first that applies sets the rows. RecordsAffected is set in every
        /// case, with null becoming 0.
        /// </summary>
        internal void Apply(MongoScriptStatementResult scriptResult, MongoScriptRuntime runtime)
        {
            RecordsAffected = scriptResult.RowsAffected ?? 0;
            if (scriptResult.ProducedDocuments)
            {
                // The script's own collection wins. Otherwise the name is parsed from the query
                // text, and may be empty.
                var collection = scriptResult.Collection ?? CollectionName();
                var map = new Dictionary<string, ColumnInterface>();
                Rows = new List<RowInterface>();
                foreach (var result in scriptResult.Documents.Json)
                {
                    // When RelaxedJson returns null, the original text is parsed instead and
                    // flagged as not coming from BSON.
                    var relaxed = runtime.RelaxedJson(result);
                    AppendMongoScriptRow(relaxed ?? result, ref map, collection, relaxed != null);
                }
                // An empty document result still gets a single _id column, so the grid has a
                // header.
                if (Rows.Count == 0)
                {
                    Columns = new List<ColumnInterface> {
                        new ColumnData("_id", 0, 0, -1, -1, DataType.MG_string, "", "", "", collection)
                    };
                }
                var printed = PrintedSummary(scriptResult.PrintedLines);
                if (scriptResult.Documents.IsTruncated)
                {
                    // Printed output and the truncation notice share Message, joined by a middle
                    // dot.
                    Message = string.IsNullOrEmpty(printed) ? "Result was truncated" : printed + " · Result was truncated";
                }
                else if (!string.IsNullOrEmpty(printed)) Message = printed;
            }
            else if (scriptResult.PrintedLines.Count > 0)
            {
                SetTextRows(scriptResult.PrintedLines, "output");
            }
            else if (!string.IsNullOrEmpty(scriptResult.DatabaseSwitch))
            {
                SetTextRows(new[] { $"Switched to {scriptResult.DatabaseSwitch}" }, "output");
            }
            else if (scriptResult.ScalarRows != null)
            {
                SetTextRows(scriptResult.ScalarRows, "result");
            }
        }

        /// <summary>
        /// Example: db.users.find({}) splits into db, users and find({}), giving users. For
        /// db.getCollection('a.b').find() the quoted dot is not split, so the text between the
        /// parentheses is returned through RemoveQuoteIfNeeded. Anything other than db with find,
        /// findOne or aggregate, or fewer than three parts, gives an empty name.
        /// </summary>
        private string CollectionName()
        {
            var components = GetStringComponents(Query.Raw.Trim());
            if (components.Count <= 2) return "";
            var target = components[0].Trim();
            var operation = components[2].Trim();
            if (operation.EndsWith(";", StringComparison.Ordinal)) operation = operation.Substring(0, operation.Length - 1);
            var methodName = operation.Split('(')?.FirstOrDefault()?.Trim() ?? "";
            if (target != "db" || methodName != "find" && methodName != "findOne" && methodName != "aggregate")
            {
                return "";
            }
            var collectionComponent = components[1].Trim();
            var open = collectionComponent.IndexOf('(');
            if (open >= 0 && collectionComponent.EndsWith(")", StringComparison.Ordinal) &&
                collectionComponent.Substring(0, open).Trim() == "getCollection")
            {
                return collectionComponent.Substring(open + 1, collectionComponent.Length - open - 2).Trim().RemoveQuoteIfNeeded();
            }
            return collectionComponent;
        }

        /// <summary>
        /// Splits on dots outside single- or double-quoted runs. A backslash skips the next
        /// character even outside quotes. Empty text gives an empty list, and a trailing dot adds
        /// no empty last part.
        /// </summary>
        private static List<string> GetStringComponents(string text)
        {
            var components = new List<string>();
            var start = 0;
            var inString = false;
            var quote = '\0';
            var escaped = false;
            for (var index = 0; index < text.Length; index++)
            {
                var character = text[index];
                if (escaped) { escaped = false; continue; }
                if (character == '\\') { escaped = true; continue; }
                if (character == '"' || character == '\'')
                {
                    // Inside a string only the quote character that opened it can close it, so a
                    // single quote inside double quotes is kept as text.
                    if (inString) { if (character == quote) inString = false; }
                    else { inString = true; quote = character; }
                }
                if (!inString && character == '.')
                {
                    components.Add(text.Substring(start, index - start));
                    start = index + 1;
                }
            }
            if (start < text.Length) components.Add(text.Substring(start));
            return components;
        }

        /// <summary>
        /// Fields are sorted by ordinal name before discovery, so the new columns found in one
        /// document get indexes in alphabetical order. Unparseable text becomes an empty field
        /// list, which gives a row where every column is missing.
        /// </summary>
        private void AppendMongoScriptRow(string raw, ref Dictionary<string, ColumnInterface> map, string collection, bool fromBson)
        {
            var fields = TPJson.DocumentFields(raw, true, fromBson) ?? new List<TPJsonDocumentField>();
            DiscoverColumns(fields.OrderBy(field => field.Name, StringComparer.Ordinal), map, collection);
            var row = MGQueryResultRow.Create(fields, Columns, CompactBuilderForCurrentSchema());
            DocumentColumns.Attach(row);
            Rows.Add(row);
        }

        /// <summary>
        /// A new column takes map.Count as its index, so indexes run 0, 1, 2 in first-seen order.
        /// An existing name keeps the index and type from the document where it first appeared.
        /// Columns is rebuilt when the map grew or no longer matches it, for example after Columns
        /// was replaced.
        /// </summary>
        private void DiscoverColumns(IEnumerable<TPJsonDocumentField> fields, Dictionary<string, ColumnInterface> map, string collection = "")
        {
            var originalCount = map.Count;
            foreach (var field in fields)
            {
                if (!map.ContainsKey(field.Name))
                {
                    var column = new ColumnData(field.Name, map.Count, 0, -1, -1, MGQueryResultRow.ColumnType(field.Type), "", "", "", collection);
                    map.Add(field.Name, column);
                    DocumentColumns.Add(column);
                }
            }
            if (map.Count != originalCount || Columns.Count != map.Count)
            {
                Columns = map.Values.OrderBy(column => column.Index).ToList();
            }
        }

        /// <summary>
        /// Replaces both Columns and Rows with one string column at index 0 and one row per value.
        /// </summary>
        private void SetTextRows(IEnumerable<string> values, string columnName)
        {
            var column = new ColumnData(columnName, 0, 0, -1, -1, DataType.MG_string, "", "", "", "");
            var map = new Dictionary<int, ColumnInterface> { [0] = column };
            Columns = new List<ColumnInterface> { column };
            Rows = new List<RowInterface>();
            foreach (var value in values)
            {
                var fields = new Dictionary<int, FieldDataInterface> {
                    [0] = new FieldData { Data = value }
                };
                Rows.Add(new RowData(fields, map));
            }
        }

        /// <summary>
        /// Example: 500 characters of joined output become the first 400 plus an ellipsis. No lines
        /// give an empty string, which Apply treats as nothing printed.
        /// </summary>
        private static string PrintedSummary(IEnumerable<string> lines)
        {
            var summary = String.Join(" · ", lines);
            return summary.Length > 400 ? summary.Substring(0, 400) + "…" : summary;
        }

        /// <summary>
        /// Puts dbname at field 0 and the list item at field 1, matching the schema and name
        /// columns that GetColumns creates for item queries.
        /// </summary>
        public unsafe static void GetCollectionRows(char** ptr, string dbname, MGQueryResult res)
        {
            List<RowInterface> rows = new List<RowInterface>();
            List<string> list = DatabaseUtils.IntPtrToListString(ptr);
            Dictionary<int, ColumnInterface> map = new Dictionary<int, ColumnInterface>();
            foreach (var item in res.Columns)
            {
                map[item.Index] = item;
            }
            // A new builder is made for each call rather than reusing the cached one. With no
            // columns the plain row path is used.
            var compactBuilder = res.UseCompactRows && res.Columns.Count > 0
                ? new CompactRowBuilder(res.Columns) : null;
            foreach (var item in list)
            {
                if (compactBuilder != null)
                {
                    var compactRow = compactBuilder.CreateRow();
                    compactRow.ImportField(0, dbname);
                    compactRow.ImportField(1, item);
                    rows.Add(compactRow);
                    continue;
                }
                Dictionary<int, FieldDataInterface> fields = new Dictionary<int, FieldDataInterface>();
                FieldData field = new FieldData();
                field.Data = item;
                FieldData dbField = new FieldData();
                dbField.Data = dbname;
                fields[0] = dbField;
                fields[1] = field;
                RowData row = new RowData(fields, map);
                rows.Add(row);
            }
            res.Rows = rows;
        }

        /// <summary>
        /// Each string from the native list becomes a one-field row under the name column.
        /// </summary>
        public unsafe static void GetDatabaseRows(char** ptr, MGQueryResult res)
        {
            List<RowInterface> rows = new List<RowInterface>();
            List<string> list = DatabaseUtils.IntPtrToListString(ptr);
            Dictionary<int, ColumnInterface> map = new Dictionary<int, ColumnInterface>();
            foreach (var item in res.Columns)
            {
                map[item.Index] = item;
            }
            var compactBuilder = res.UseCompactRows && res.Columns.Count > 0
                ? new CompactRowBuilder(res.Columns) : null;
            foreach (var item in list)
            {
                if (compactBuilder != null)
                {
                    var compactRow = compactBuilder.CreateRow();
                    // The database-list column is created with index 0, so the compact row uses
                    // that index, as the plain row path does when it stores the value under key 0.
                    compactRow.ImportField(res.Columns[0].Index, item);
                    rows.Add(compactRow);
                    continue;
                }
                Dictionary<int, FieldDataInterface> fields = new Dictionary<int, FieldDataInterface>();
                FieldData field = new FieldData();
                field.Data = item;
                fields[0] = field;
                RowData row = new RowData(fields, map);
                rows.Add(row);
            }
            res.Rows = rows;
        }

        /// <summary>
        /// Only item and database listings have fixed columns. Every other query starts empty and
        /// gains columns through DiscoverColumns.
        /// </summary>
        public List<ColumnInterface> GetColumns(QueryParams q)
        {
            if (q.Type == QueryType.Item)
            {
                ColumnData a = new ColumnData("schema", 0, 0, -1, -1, DataType.MG_string, "", "", "", "");
                ColumnData b = new ColumnData("name", 1, 0, -1, -1, DataType.MG_string, "", "", "", "");
                return new List<ColumnInterface>() { a, b };
            }
            else if (q.Type == QueryType.Database)
            {
                ColumnData a = new ColumnData("name", 0, 0, -1, -1, DataType.MG_string, "", "", "", "");
                return new List<ColumnInterface>() { a };
            }
            return new List<ColumnInterface>();
        }

        /// <summary>
        /// A null document clears both columns and rows. A non-null text that does not parse as a
        /// document throws JsonException. The map passed by reference must be the same one across
        /// calls, or later documents restart column numbering at 0.
        /// </summary>
        public static void SetRows(string raw, MGQueryResult res, bool append, ref Dictionary<string, ColumnInterface> map)
        {
            if (raw == null)
            {
                res.Columns = new List<ColumnInterface>();
                res.Rows = new List<RowInterface>();
                return;
            }

            var fields = TPJson.DocumentFields(raw, true, true) ??
                throw new JsonException("Expected a MongoDB document.");
            // Unlike AppendMongoScriptRow, fields are not sorted here, so new columns are numbered
            // in document order.
            res.DiscoverColumns(fields, map);
            var row = MGQueryResultRow.Create(fields, res.Columns, res.CompactBuilderForCurrentSchema());
            res.DocumentColumns.Attach(row);
            // With append false, the row list is replaced by this single row.
            if (append)
            {
                res.Rows.Add(row);
            }
            else
            {
                res.Rows = new List<RowInterface> { row };
            }
        }

        public unsafe static void ParseError(IntPtr cursor, MGQueryResult res)
        {
            MGDatabase.BsonError error = new MGDatabase.BsonError();
            MGDatabase.mongoc_cursor_error(cursor, ref error);
            // A zero code leaves Status and Message unchanged.
            if (error.code != 0)
            {
                res.Status = 1;
                res.Message = DatabaseUtils.StringFromNativeUtf8(error.message) ?? "";
            }
        }

        /// <summary>
        /// The cached builder is replaced whenever the column count changes. Rows made earlier keep
        /// the builder they were created with, which covers the smaller column set.
        /// </summary>
        private CompactRowBuilder CompactBuilderForCurrentSchema()
        {
            if (!UseCompactRows || Columns.Count == 0) return null;
            if (CompactRows == null || CompactSchemaColumnCount != Columns.Count)
            {
                CompactRows = new CompactRowBuilder(Columns);
                CompactSchemaColumnCount = Columns.Count;
            }
            return CompactRows;
        }

        /// <summary>
        /// Example: 1500 ms gives "1.5 s", while exactly 1000 still gives "1000 ms".
        /// </summary>
        public string EstimateTime()
        {
            long miliseconds = this.EndTime - this.StartTime;
            if (miliseconds > 1000)
            {
                return $"{miliseconds / 1000.0} s";
            }
            return miliseconds.ToString() + " ms";
        }

        /// <summary>
        /// Returns the first prefix in list order that raw starts with, so an earlier shorter
        /// prefix wins over a later longer one; returns an empty string when none match.
        /// </summary>
        public static string StartWiths(string raw, List<string> arr)
        {
            foreach (var str in arr)
            {
                if (raw.StartsWith(str))
                {
                    return str;
                }
            }
            return "";
        }
    }

    /// <summary>
    /// Builds a row holding one cell per column, plus a per-column record of each value's MongoDB
    /// kind.
    /// </summary>
    static class MGQueryResultRow
    {
        internal static RowInterface Create(IReadOnlyList<TPJsonDocumentField> fields, List<ColumnInterface> columns, CompactRowBuilder builder)
        {
            var fieldMap = new Dictionary<string, TPJsonDocumentField>(StringComparer.Ordinal);
            foreach (var field in fields)
            {
                // When a name repeats within a document, the first occurrence is kept.
                if (!fieldMap.ContainsKey(field.Name)) fieldMap.Add(field.Name, field);
            }
            var cellKinds = new Dictionary<int, MongoValueKind>();
            var dataFields = builder == null ? new Dictionary<int, FieldDataInterface>() : null;
            var compactRow = builder?.CreateRow();
            foreach (var column in columns)
            {
                fieldMap.TryGetValue(column.Name, out var field);
                // Columns the document lacks are marked Missing and get a null value, so sparse
                // documents still fill every column.
                cellKinds[column.Index] = field == null ? MongoValueKind.Missing : (MongoValueKind)field.Type;
                if (compactRow != null) compactRow.ImportField(column.Index, field?.Value);
                else dataFields[column.Index] = new FieldData { Data = field?.Value };
            }
            // With no builder, the row is a RowData keyed by column index.
            RowInterface row = (RowInterface)compactRow ?? new RowData(dataFields, columns.ToDictionary(c => c.Index, c => (ColumnInterface)c));
            MongoDocumentShape.Attach(row, cellKinds);
            return row;
        }

        /// <summary>
        /// Object fields become MG_json. Any type not listed maps to MG_unknown. The mapping is
        /// applied once per column, at discovery.
        /// </summary>
        internal static DataType ColumnType(TPJsonFieldType type)
        {
            switch (type)
            {
                case TPJsonFieldType.String: return DataType.MG_string;
                case TPJsonFieldType.Number: return DataType.MG_number;
                case TPJsonFieldType.Bool: return DataType.MG_bool;
                case TPJsonFieldType.Array: return DataType.MG_array;
                case TPJsonFieldType.Object: return DataType.MG_json;
                default: return DataType.MG_unknown;
            }
        }
    }

    /// <summary>
    /// Holds a binary value's bytes together with its subtype byte.
    /// </summary>
    readonly struct MongoDBBinaryValue
    {
        private readonly byte[] bytes;
        internal MongoDBBinaryValue(byte[] bytes, byte subtype)
        {
            // ToArray copies the caller's array, so later changes to that array do not reach this
            // value. A null array throws.
            this.bytes = bytes?.ToArray() ?? throw new ArgumentNullException(nameof(bytes));
            Subtype = subtype;
        }
        /// <summary>
        /// A default-constructed struct has no array, so an empty array is returned instead of
        /// null.
        /// </summary>
        internal byte[] Bytes => bytes ?? Array.Empty<byte>();
        internal byte Subtype { get; }
    }
}
