/*
 * Builds a lazily expanded tree over a projection of documents: a root whose children are one node
 * per row, document nodes whose children are fields, and object or array nodes whose children are
 * read from their JSON. Nodes keep their value as a cached JSON string, as decoded string text, or
 * as a UTF-8 slice shared with their parent, and convert between these only on demand. Children
 * are produced in batches from a start index, with counts computed once per node and then cached.
 * Field nodes are built from cell states, whose validity and value kind choose the node kind and
 * how the value is stored.
 */
namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;

/// <summary>
/// One path step, either a field key or an array index; IsIndex is true when the key is null.
/// </summary>
internal readonly struct MongoTreeSegment
{
    private MongoTreeSegment(string? key, int index)
    {
        Key = key;
        Index = index;
    }

    internal string? Key { get; }
    internal int Index { get; }
    internal bool IsIndex => Key == null;

    internal static MongoTreeSegment Of(string key) => new(key, -1);
    internal static MongoTreeSegment Of(int index) => new(null, index);
}

/// <summary>
/// Tree node whose JSON, UTF-8 bytes and child count are computed at most once and then reused,
/// except oversized JSON.
/// </summary>
internal sealed class MongoTreeNode
{
    internal const int ChildBatch = 256;
    internal const int PreviewLength = 200;
    /// <summary>
    /// JSON longer than this many characters is rebuilt on each read instead of being cached, e.g.
    /// a 100000-character value.
    /// </summary>
    private const int KeptJsonLength = 65536;
    private string? json;
    private readonly string? text;
    private byte[]? buffer;
    private readonly int start;
    /// <summary>
    /// Length -1 means the node has no byte slice yet; childCount -1 means the count has not been
    /// computed.
    /// </summary>
    private int length = -1;
    private int childCount = -1;

    internal List<(int doc, int key, System.Text.Json.JsonReaderState state)> Checkpoints { get; } = new();

    internal MongoTreeNode(MongoTreeKind kind, string label, MongoTreeNode? parent, int row, int column, MongoTreeSegment[] path, string? json, string? text = null)
    {
        Kind = kind;
        Label = label;
        Parent = parent;
        Row = row;
        Column = column;
        Path = path;
        this.json = json;
        this.text = text;
        Depth = parent == null ? 0 : parent.Depth + 1;
    }

    /// <summary>
    /// Child node over a slice of its parent's UTF-8 buffer; it takes the parent's row and column
    /// and has no JSON string until one is asked for.
    /// </summary>
    internal MongoTreeNode(MongoTreeKind kind, string label, MongoTreeNode parent, MongoTreeSegment[] path, byte[] buffer, int start, int length)
        : this(kind, label, parent, parent.Row, parent.Column, path, null)
    {
        this.buffer = buffer;
        this.start = start;
        this.length = length;
    }

    internal MongoTreeKind Kind { get; }
    internal string Label { get; }
    internal MongoTreeNode? Parent { get; }
    internal int Depth { get; }
    internal int Row { get; }
    internal int Column { get; }
    internal MongoTreeSegment[] Path { get; }
    internal string? Json
    {
        get
        {
            if (json != null)
                return json;
            string value;
            // String nodes with raw text are quoted back into JSON; other nodes decode their byte
            // slice.
            if (Kind == MongoTreeKind.String && text != null)
                value = TPJson.Quote(text);
            else if (buffer != null && length >= 0)
                value = MongoTreeJson.Utf8.GetString(buffer, start, length);
            else
                return null;
            if (value.Length <= KeptJsonLength)
                json = value;
            return value;
        }
    }
    internal bool IsContainer => Kind == MongoTreeKind.Root || Kind == MongoTreeKind.Document || Kind == MongoTreeKind.Object || Kind == MongoTreeKind.Array;

    /// <summary>
    /// Root counts rows, Document counts its visible columns, Object and Array count the entries in
    /// their UTF-8 value, and every other kind has none.
    /// </summary>
    internal int ChildCount(MongoDocumentProjection projection)
    {
        if (childCount >= 0)
            return childCount;
        childCount = Kind switch
        {
            MongoTreeKind.Root => projection.Rows.Length,
            MongoTreeKind.Document => MongoTree.DocumentColumns(projection, Row).Length,
            MongoTreeKind.Object or MongoTreeKind.Array => MongoTreeJson.CountChildren(Utf8Value),
            _ => 0
        };
        return childCount;
    }

    internal (byte[] buffer, int start, int length) Utf8Value
    {
        get
        {
            // Nodes without a slice encode their JSON, or the literal null, into a new buffer
            // covering the whole value from start 0.
            if (buffer == null)
            {
                buffer = MongoTreeJson.Utf8.GetBytes(Json ?? "null");
                length = buffer.Length;
            }
            return (buffer, start, length);
        }
    }

    internal List<MongoTreeNode>? SortedChildren { get; set; }

    /// <summary>
    /// String nodes show decoded text rather than quoted JSON, and Null and Default both show null,
    /// before truncation to the limit.
    /// </summary>
    internal string DisplayValue(int limit = int.MaxValue)
    {
        string value = Kind switch
        {
            MongoTreeKind.String => text ?? MongoTreeJson.DecodeString(Json),
            MongoTreeKind.Null or MongoTreeKind.Default => "null",
            _ => Json ?? ""
        };
        return MongoTreeJson.Truncate(value, limit);
    }
}

internal static class MongoTree
{
    internal static MongoTreeNode Root() => new(MongoTreeKind.Root, "ROOT", null, -1, -1, Array.Empty<MongoTreeSegment>(), null);

    /// <summary>
    /// Yields one batch from start: with 600 children, start 512 and count 256, stop is 600 and 88
    /// children come back; leaf kinds yield none.
    /// </summary>
    private static List<MongoTreeNode> Children(MongoDocumentProjection projection, MongoTreeNode parent, int start, int count)
    {
        var children = new List<MongoTreeNode>();
        int stop = Math.Min(parent.ChildCount(projection), start + count);
        switch (parent.Kind)
        {
            case MongoTreeKind.Root:
                for (int row = start; row < stop; row++)
                    children.Add(new MongoTreeNode(MongoTreeKind.Document, (row + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), parent, row, -1, Array.Empty<MongoTreeSegment>(), null));
                break;
            case MongoTreeKind.Object:
            case MongoTreeKind.Array:
                if (stop > start)
                    MongoTreeJson.ReadChildren(parent, start, stop - start, children);
                break;
        }
        return children;
    }

    /// <summary>
    /// Documents and objects return children in sorted order; every other kind goes through
    /// Children unsorted.
    /// </summary>
    internal static List<MongoTreeNode> SortedChildren(MongoDocumentProjection projection, MongoTreeNode parent, int start, int count)
    {
        if (parent.Kind != MongoTreeKind.Document && parent.Kind != MongoTreeKind.Object)
            return Children(projection, parent, start, count);
        var children = new List<MongoTreeNode>();
        int stop = Math.Min(parent.ChildCount(projection), start + count);
        if (parent.Kind == MongoTreeKind.Object)
        {
            if (stop > start)
                MongoTreeJson.ReadSortedChildren(parent, start, stop - start, children);
            return children;
        }
        // Batch positions index into the visible column list, not straight into the projection's
        // columns.
        var columns = DocumentColumns(projection, parent.Row);
        for (int column = start; column < stop; column++)
            children.Add(DocumentField(projection, parent, columns[column]));
        return children;
    }

    /// <summary>
    /// Rows waiting to be inserted drop columns whose state is absent from the new document; other
    /// rows get the shared sorted column array.
    /// </summary>
    internal static int[] DocumentColumns(MongoDocumentProjection projection, int row)
        => projection.Rows[row].Row.WillInsert
            ? projection.SortedColumns.Where(c => !MongoJsonText.AbsentFromNew(projection.Rows[row].Values[c].State)).ToArray()
            : projection.SortedColumns;

    private static MongoTreeNode DocumentField(MongoDocumentProjection projection, MongoTreeNode document, int column)
    {
        string name = projection.Columns[column].Name;
        return Field(document, name, document.Row, column, projection.Rows[document.Row].Values[column].State);
    }

    /// <summary>
    /// Document fields carry an empty path; invalid cells keep their raw text as JSON, Null and
    /// Default store null, strings keep decoded text, and the rest store compact JSON.
    /// </summary>
    private static MongoTreeNode Field(MongoTreeNode document, string name, int row, int column, MongoCellState state)
    {
        var kind = FieldKind(state);
        var path = Array.Empty<MongoTreeSegment>();
        return kind switch
        {
            MongoTreeKind.Invalid => new MongoTreeNode(kind, name, document, row, column, path, state.Text ?? ""),
            MongoTreeKind.Null or MongoTreeKind.Default => new MongoTreeNode(kind, name, document, row, column, path, "null"),
            MongoTreeKind.String => new MongoTreeNode(kind, name, document, row, column, path, null, StringText(state)),
            _ => new MongoTreeNode(kind, name, document, row, column, path, CompactJson(state))
        };
    }

    /// <summary>
    /// An invalid cell is always Invalid whatever its kind; a kind not listed becomes Null.
    /// </summary>
    internal static MongoTreeKind FieldKind(MongoCellState state)
        => state.IsValid
            ? state.Kind switch
            {
                MongoValueKind.Constant => MongoTreeKind.Default,
                MongoValueKind.String => MongoTreeKind.String,
                MongoValueKind.Number => MongoTreeKind.Number,
                MongoValueKind.Bool => MongoTreeKind.Bool,
                MongoValueKind.Array => MongoTreeKind.Array,
                MongoValueKind.Object => MongoTreeKind.Object,
                _ => MongoTreeKind.Null
            }
            : MongoTreeKind.Invalid;

    internal static string StringText(MongoCellState state)
        => state.JsonEncodedString ? MongoTreeJson.DecodeString(state.Text ?? "\"\"") : (state.Text ?? "");

    internal static string CompactJson(MongoCellState state)
    {
        var serialized = MongoDocumentShape.Serialize(state);
        bool selfContained = state.Kind == MongoValueKind.Object || state.Kind == MongoValueKind.Array;
        // Objects and arrays are minified, falling back to the serialized text when minifying
        // returns null; scalars are only trimmed.
        return selfContained ? TPJson.MinifyJsonString(serialized) ?? serialized : serialized.Trim();
    }
}
