/*
 * Finds every case-insensitive occurrence of a query in the cells of a document projection,
 * returning row, column and the path inside the cell's value. Run visits cells row by row and
 * matches the column name. For scalars it also matches the value's text; for objects and arrays,
 * Walk streams the compact JSON and matches each nested key and scalar. Both stop and report
 * truncation once 100,000 matches are held, and both check the cancellation token as they go.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using MelsaVel.Source.Drivers.Mongo;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument {
    internal readonly struct MongoTreeMatch {
        /// <summary>
        /// An empty path means the match is the cell itself rather than something nested in it.
        /// </summary>
        internal MongoTreeMatch(int row, int column, MongoTreeSegment[] path)
            => (Row, Column, Path) = (row, column, path);
        internal int Row { get; }
        internal int Column { get; }
        internal MongoTreeSegment[] Path { get; }
    }

    internal static class MongoTreeSearch {
        internal const int ResultLimit = 100_000;

        private static readonly JsonReaderOptions Options = new JsonReaderOptions { MaxDepth = 512 };

        internal static List<MongoTreeMatch> Run(MongoDocumentProjection projection, string query,
                                                 CancellationToken token, out bool truncated) {
            var result = new List<MongoTreeMatch>();
            truncated = false;
            if (query.Length == 0) return result;
            for (int r = 0; r < projection.Rows.Length; r++)
                for (int c = 0; c < projection.Columns.Length; c++) {
                    token.ThrowIfCancellationRequested();
                    var state = projection.Rows[r].Values[c].State;
                    // Cells of rows that will be inserted are skipped when
                    // MongoJsonText.AbsentFromNew reports their state.
                    if (projection.Rows[r].Row.WillInsert && MongoJsonText.AbsentFromNew(state)) continue;
                    var kind = MongoTree.FieldKind(state);
                    bool keyMatch = Contains(projection.Columns[c].Name, query);
                    if (kind is MongoTreeKind.Object or MongoTreeKind.Array) {
                        // A container whose column name matches gets one path-less match in
                        // addition to whatever Walk finds inside.
                        if (keyMatch && !Add(result, r, c, [])) { truncated = true; return result; }
                        if (!Walk(MongoTree.CompactJson(state), query, r, c, result, token)) { truncated = true; return result; }
                        continue;
                    }
                    string leaf = kind switch {
                        MongoTreeKind.String => MongoTree.StringText(state),
                        MongoTreeKind.Null or MongoTreeKind.Default => "null",
                        MongoTreeKind.Invalid => state.Text ?? "",
                        _ => MongoDocumentShape.Serialize(state),
                    };
                    // A scalar cell gives at most one match even when both its column name and its
                    // text match.
                    if (keyMatch || Contains(leaf, query))
                        if (!Add(result, r, c, [])) { truncated = true; return result; }
                }
            return result;
        }

        private static bool Walk(string json, string query, int row, int column,
                                 List<MongoTreeMatch> result, CancellationToken token) {
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(json), Options);
            var path = new List<MongoTreeSegment>();
            // One frame per open container records whether it is an array, the next element index,
            // and whether opening it pushed a path segment. The root pushes none because it has no
            // parent frame.
            var frames = new List<(bool isArray, int index, bool hasSegment)>();
            string? name = null;
            while (reader.Read()) {
                token.ThrowIfCancellationRequested();
                if (reader.TokenType == JsonTokenType.PropertyName) { name = reader.GetString(); continue; }
                if (reader.TokenType is JsonTokenType.EndObject or JsonTokenType.EndArray) {
                    var frame = frames[frames.Count - 1];
                    frames.RemoveAt(frames.Count - 1);
                    if (frame.hasSegment) path.RemoveAt(path.Count - 1);
                    continue;
                }
                string? segmentname = null;
                bool hasSegment = false;
                if (frames.Count > 0) {
                    var frame = frames[frames.Count - 1];
                    // Array elements take a positional segment and advance the index; object
                    // members take the pending name. Only object member names can produce a key
                    // match.
                    if (frame.isArray) { path.Add(MongoTreeSegment.Of(frame.index)); frames[frames.Count - 1] = (true, frame.index + 1, frame.hasSegment); }
                    else { segmentname = name; path.Add(MongoTreeSegment.Of(segmentname)); }
                    hasSegment = true;
                }
                name = null;
                // For {"a":[1,{"b":2}]}, query "b" matches the key of 2 with path a, 1, b, and
                // query "2" matches the same path through the value.
                string? value = segmentname != null && Contains(segmentname, query) ? segmentname : null;
                if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray) {
                    if (value != null && !Add(result, row, column, [.. path])) return false;
                    frames.Add((reader.TokenType == JsonTokenType.StartArray, 0, hasSegment));
                    continue;
                }
                // Numbers and booleans are matched on their raw JSON text, and null on the word
                // null.
                string leaf = reader.TokenType == JsonTokenType.String ? reader.GetString() ?? ""
                    : reader.TokenType == JsonTokenType.Null ? "null"
                    : Encoding.UTF8.GetString(reader.ValueSpan.ToArray());
                if (value != null || Contains(leaf, query)) {
                    if (!Add(result, row, column, [.. path])) return false;
                }
                // Scalars pop their own segment here; containers pop theirs at the end token.
                if (hasSegment) path.RemoveAt(path.Count - 1);
            }
            return true;
        }

        /// <summary>
        /// Returns false once the limit is reached, which makes Run stop and set truncated,
        /// directly or through Walk.
        /// </summary>
        private static bool Add(List<MongoTreeMatch> result, int row, int column, MongoTreeSegment[] path) {
            if (result.Count >= ResultLimit) return false;
            result.Add(new MongoTreeMatch(row, column, path));
            return true;
        }

        private static bool Contains(string text, string query)
            => text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
