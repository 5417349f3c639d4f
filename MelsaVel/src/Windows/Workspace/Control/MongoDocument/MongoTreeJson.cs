/*
 * Navigates JSON held as UTF-8 byte slices so a tree view can show a document lazily.
 * CountChildren sizes a container, ReadChildren builds child nodes for a window of positions, and
 * ReadSortedChildren serves the same window from an ordinally sorted list cached on the parent.
 * Each child node keeps the shared byte array plus its own offset and length, so expanding it
 * later reads only that slice. ReadChildren stores reader checkpoints on the parent every 256
 * children, so a later page can resume near its start.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument {
    internal static class MongoTreeJson {
        /// <summary>
        /// The second argument makes encoding throw on text that is not valid UTF-16, such as a
        /// lone surrogate, instead of substituting; DecodeString catches that exception.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private static readonly JsonReaderOptions Options = new JsonReaderOptions { MaxDepth = 512 };

        /// <summary>
        /// Returns the decoded contents when json begins with a JSON string token, so "\"a\\tb\""
        /// gives a, tab, b. Any other input, or input that fails to parse or encode, comes back
        /// unchanged.
        /// </summary>
        internal static string DecodeString(string json) {
            try {
                var reader = new Utf8JsonReader(Utf8.GetBytes(json), Options);
                return reader.Read() && reader.TokenType == JsonTokenType.String ? reader.GetString() ?? "" : json;
            } catch (JsonException) { return json; } catch (EncoderFallbackException) { return json; }
        }

        /// <summary>
        /// Cuts to at most limit chars and steps back one more when the cut would split a surrogate
        /// pair, so limit 200 with a high surrogate at position 199 yields 199 chars.
        /// </summary>
        internal static string Truncate(string text, int limit) {
            if (text.Length <= limit) return text;
            int n = limit;
            if (n > 0 && char.IsHighSurrogate(text[n - 1])) n--;
            return text.Substring(0, n);
        }

        /// <summary>
        /// A scalar or an empty container yields 0. For object members the reader first moves past
        /// the property name, so Skip passes over the whole value, nested containers included.
        /// </summary>
        internal static int CountChildren((byte[] utf8, int start, int length) value) {
            var reader = new Utf8JsonReader(new System.ReadOnlySpan<byte>(value.utf8, value.start, value.length), Options);
            if (!reader.Read() || reader.TokenType is not (JsonTokenType.StartObject or JsonTokenType.StartArray)) return 0;
            int count = 0;
            while (reader.Read()) {
                if (reader.TokenType is JsonTokenType.EndObject or JsonTokenType.EndArray) break;
                if (reader.TokenType == JsonTokenType.PropertyName) reader.Read();
                reader.Skip();
                count++;
            }
            return count;
        }

        internal static void ReadChildren(MongoTreeNode parent, int start, int count,
                                          List<MongoTreeNode> result) {
            var (utf8, offset, length) = parent.Utf8Value;
            bool isObject = parent.Kind == MongoTreeKind.Object;
            int index = 0, bytesConsumed = 0;
            JsonReaderState state = default;
            bool hasState = false;
            // Picks the checkpoint with the highest index not past start, so start 600 with
            // checkpoints at 256 and 512 resumes at 512 and skips only 88 children.
            foreach (var (cIndex, cBytes, cState) in parent.Checkpoints)
                if (cIndex <= start && cIndex >= index) { index = cIndex; bytesConsumed = cBytes; state = cState; hasState = true; }
            // A resumed reader continues from a state saved just after a complete child, while a
            // fresh one must first consume the opening brace or bracket.
            var reader = hasState
                ? new Utf8JsonReader(new System.ReadOnlySpan<byte>(utf8, offset + bytesConsumed, length - bytesConsumed), true, state)
                : new Utf8JsonReader(new System.ReadOnlySpan<byte>(utf8, offset, length), Options);
            if (!hasState && !reader.Read()) return;
            while (result.Count < count && reader.Read()) {
                if (reader.TokenType is JsonTokenType.EndObject or JsonTokenType.EndArray) break;
                string? propername = null;
                if (index >= start) {
                    if (reader.TokenType == JsonTokenType.PropertyName) { propername = reader.GetString(); reader.Read(); }
                    int begins = bytesConsumed + (int)reader.TokenStartIndex;
                    var childkind = Kind(reader.TokenType);
                    reader.Skip();
                    // After Skip, BytesConsumed sits just past the child's last byte, so this is
                    // the child's full length.
                    int childlength = bytesConsumed + (int)reader.BytesConsumed - begins;
                    var segment = isObject ? MongoTreeSegment.Of(propername) : MongoTreeSegment.Of(index);
                    var childpath = new MongoTreeSegment[parent.Path.Length + 1];
                    System.Array.Copy(parent.Path, childpath, parent.Path.Length);
                    childpath[parent.Path.Length] = segment;
                    result.Add(new MongoTreeNode(childkind, isObject ? propername! : index.ToString(CultureInfo.InvariantCulture),
                                                 parent, childpath, utf8, offset + begins, childlength));
                } else {
                    if (reader.TokenType == JsonTokenType.PropertyName) reader.Read();
                    reader.Skip();
                }
                // After every 256th child the position and reader state are saved once per index;
                // only indices this loop actually reaches get a checkpoint.
                if (++index % 256 == 0 && !parent.Checkpoints.Exists(c => c.Item1 == index))
                    parent.Checkpoints.Add((index, bytesConsumed + (int)reader.BytesConsumed, reader.CurrentState));
            }
        }

        /// <summary>
        /// The first call reads all children and caches them on the parent, sorted by label with
        /// ordinal comparison, so array labels "10" and "2" sort as "10" before "2". Later calls
        /// only copy the requested window.
        /// </summary>
        internal static void ReadSortedChildren(MongoTreeNode parent, int start, int count,
                                                List<MongoTreeNode> result) {
            if (parent.SortedChildren == null) {
                var all = new List<MongoTreeNode>();
                ReadChildren(parent, 0, int.MaxValue, all);
                parent.SortedChildren = all.OrderBy(child => child.Label, System.StringComparer.Ordinal).ToList();
            }
            var sorted = parent.SortedChildren;
            for (int i = start; i < System.Math.Min(sorted.Count, start + count); i++) result.Add(sorted[i]);
        }

        private static MongoTreeKind Kind(JsonTokenType token) => token switch {
            JsonTokenType.StartObject => MongoTreeKind.Object,
            JsonTokenType.StartArray => MongoTreeKind.Array,
            JsonTokenType.String => MongoTreeKind.String,
            JsonTokenType.Number => MongoTreeKind.Number,
            JsonTokenType.True or JsonTokenType.False => MongoTreeKind.Bool,
            _ => MongoTreeKind.Null,
        };
    }
}
