/*
 * Renders one projected row of a Mongo document grid as indented JSON text, and turns an edited
 * copy of that text back into per-cell patches. MongoJsonText builds the text. MongoEditSession
 * parses drafts into a MongoPreparedEdit that carries the DraftRevision read when preparation
 * began, so any text change made meanwhile marks the result stale. Validate uses MongoEditTargets
 * to find the row each patch would really be written to, and checks that its values still match
 * what the draft was based on. Accept then writes the patches into the projection; it does no
 * checks of its own, so Validate must run before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

internal static class MongoJsonText
{
    /// <summary>
    /// PrepareRow rejects a row when the document rendered from its current projected values is
    /// longer than this; the draft's own length is not what is measured.
    /// </summary>
    internal const int EditableCharacterLimit = 4_000_000;
    /// <summary>
    /// Returned by Document when no column is emitted, for example a new row whose columns are all
    /// absent.
    /// </summary>
    internal const string NewDocument = "{}";

    /// <summary>
    /// A valid Missing value, or any Constant, counts as not present in a document that is about to
    /// be inserted. Document leaves such columns out, and PrepareRow does not treat their absence
    /// from the draft as a removal.
    /// </summary>
    internal static bool AbsentFromNew(MongoCellState state)
    {
        return (state.Kind == MongoValueKind.Missing && state.IsValid) ||
            state.Kind == MongoValueKind.Constant;
    }

    /// <summary>
    /// Emits columns in projection order, one name and value per line with four-space indent. Plain
    /// strings are quoted from their raw Text, with null becoming an empty string. Other kinds go
    /// through Serialize, and valid objects and arrays are then re-indented by Pretty. Example:
    /// string columns a="x" and b="y" give {, newline, four spaces, "a": "x", comma, newline, four
    /// spaces, "b": "y", newline, }.
    /// </summary>
    internal static string Document(MongoDocumentProjection projection, int row)
    {
        var create = projection.Rows[row].Row.WillInsert;
        var builder = new StringBuilder("{");
        var count = 0;
        for (var column = 0; column < projection.Columns.Length; column++)
        {
            var state = projection.Rows[row].Values[column].State;
            if (create && AbsentFromNew(state))
            {
                continue;
            }
            // The post-increment picks the separator, so only the first property goes without a
            // leading comma.
            builder.Append(count++ == 0 ? "\n    " : ",\n    ");
            builder.Append(TPJson.Quote(projection.Columns[column].Name)).Append(": ");
            if (state.IsValid && state.Kind == MongoValueKind.String && !state.JsonEncodedString)
            {
                builder.Append(TPJson.Quote(state.Text ?? ""));
            }
            else
            {
                var text = MongoDocumentShape.Serialize(state);
                if (state.IsValid && (state.Kind == MongoValueKind.Object || state.Kind == MongoValueKind.Array))
                {
                    Pretty(text, builder);
                }
                else
                {
                    builder.Append(text);
                }
            }
        }
        // A count of zero means only "{" was appended, so the method returns "{}" rather than an
        // unclosed brace.
        return count == 0 ? NewDocument : builder.Append("\n}").ToString();
    }

    /// <summary>
    /// Re-indents compact JSON starting at depth 1, because the value sits inside the outer
    /// document. The quoted flag copies string contents verbatim so braces, commas and colons
    /// inside strings are left alone, and escaped keeps \" from ending the string. Whitespace
    /// outside strings is dropped. Example: {"a":[1,2]} becomes { then "a": [ on a line indented 8
    /// spaces, 1, and 2 on lines of 12, ] at 8, and } at 4.
    /// </summary>
    private static void Pretty(string text, StringBuilder builder)
    {
        var depth = 1;
        var quoted = false;
        var escaped = false;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (quoted)
            {
                builder.Append(character);
                if (escaped)
                {
                    escaped = false;
                }
                else if (character == '\\')
                {
                    escaped = true;
                }
                else if (character == '"')
                {
                    quoted = false;
                }
                continue;
            }
            if (character == '"')
            {
                quoted = true;
                builder.Append(character);
            }
            else if (character == '{' || character == '[')
            {
                builder.Append(character);
                depth++;
                // Skips the line break when the very next character closes the container, so an
                // empty {} or [] stays on one line.
                if (index + 1 < text.Length && text[index + 1] != '}' && text[index + 1] != ']')
                {
                    builder.Append('\n').Append(' ', depth * 4);
                }
            }
            else if (character == '}' || character == ']')
            {
                depth--;
                // Mirrors the opener check: a closer that directly follows its opener gets no line
                // break before it.
                if (index > 0 && text[index - 1] != '{' && text[index - 1] != '[')
                {
                    builder.Append('\n').Append(' ', depth * 4);
                }
                builder.Append(character);
            }
            else if (character == ',')
            {
                builder.Append(character).Append('\n').Append(' ', depth * 4);
            }
            else if (character == ':')
            {
                builder.Append(character).Append(' ');
            }
            else if (!char.IsWhiteSpace(character))
            {
                builder.Append(character);
            }
        }
    }
}

/// <summary>
/// One new value for one row. It is addressed by column index for projected columns, or by field
/// name with ColumnIndex -1 for keys that exist only in the draft.
/// </summary>
internal sealed class MongoCellPatch
{
    internal MongoCellPatch(int rowIndex, int columnIndex, MongoCellState value)
    {
        RowIndex = rowIndex;
        ColumnIndex = columnIndex;
        Value = value;
    }

    internal MongoCellPatch(int rowIndex, string field, MongoCellState value)
    {
        RowIndex = rowIndex;
        ColumnIndex = -1;
        Field = field;
        Value = value;
    }

    internal int RowIndex { get; }
    internal int ColumnIndex { get; }
    internal string? Field { get; }
    internal MongoCellState Value { get; }

    /// <summary>
    /// The field name wins when set, so ColumnIndex is only read for column-addressed patches.
    /// </summary>
    internal string Name(MongoDocumentProjection projection)
    {
        return Field ?? projection.Columns[ColumnIndex].Name;
    }
}

/// <summary>
/// Edited text for one row; Row indexes Projection.Rows.
/// </summary>
internal sealed class MongoDocumentDraft
{
    internal MongoDocumentDraft(int row, string text)
    {
        Row = row;
        Text = text;
    }

    internal int Row { get; }
    internal string Text { get; }
}

/// <summary>
/// Result of parsing a batch of drafts. Revision is the DraftRevision read when preparation
/// started, and Patches and InvalidRows are empty lists rather than null when not given.
/// </summary>
internal sealed class MongoPreparedEdit
{
    internal MongoPreparedEdit(
        MongoEditSession session,
        long revision,
        MongoPrepareOutcome outcome,
        IReadOnlyList<MongoCellPatch>? patches = null,
        IReadOnlyList<int>? invalidRows = null,
        bool keysChanged = false)
    {
        Session = session;
        Revision = revision;
        Outcome = outcome;
        Patches = patches ?? Array.Empty<MongoCellPatch>();
        InvalidRows = invalidRows ?? Array.Empty<int>();
        KeysChanged = keysChanged;
    }

    internal MongoEditSession Session { get; }
    internal long Revision { get; }
    internal MongoPrepareOutcome Outcome { get; }
    internal IReadOnlyList<MongoCellPatch> Patches { get; }
    internal IReadOnlyList<int> InvalidRows { get; }
    internal bool KeysChanged { get; }

    /// <summary>
    /// NoOp counts as valid: it has nothing to apply but is not an error. Prepare picks the outcome
    /// from the patch count alone, so InvalidRows can be non-empty even when this is true.
    /// </summary>
    internal bool IsValid => Outcome == MongoPrepareOutcome.Valid || Outcome == MongoPrepareOutcome.NoOp;
}

internal sealed class MongoEditSession
{
    /// <summary>
    /// Cancelled by Dispose; PrepareAsync hands its token to background preparation so that work
    /// stops once the session ends.
    /// </summary>
    private readonly CancellationTokenSource Lifetime = new();

    internal MongoEditSession(MongoDocumentProjection projection)
    {
        Projection = projection;
    }

    internal MongoDocumentProjection Projection { get; }
    /// <summary>
    /// Raised by TextChanged; comparing it with an edit's Revision tells whether the text moved on
    /// after that edit was prepared.
    /// </summary>
    internal long DraftRevision { get; private set; }
    /// <summary>
    /// Set by Accept. IsApplicable refuses a Valid edit with this revision, so the same prepared
    /// result is not applied twice.
    /// </summary>
    internal long LastAcceptedTextRevision { get; private set; }
    internal bool IsDisposed { get; private set; }

    internal void TextChanged()
    {
        DraftRevision++;
    }

    internal void Dispose()
    {
        IsDisposed = true;
        Lifetime.Cancel();
    }

    /// <summary>
    /// The revision is read before any await. Drafts totalling up to 65,536 characters are parsed
    /// inline, and larger ones on the thread pool. Afterwards disposal and revision are checked
    /// again. Example: revision 5 is captured, the user types and it becomes 6, and the result is
    /// Stale with revision 5 even though parsing succeeded.
    /// </summary>
    internal async Task<MongoPreparedEdit> PrepareAsync(IReadOnlyList<MongoDocumentDraft> drafts)
    {
        var revision = DraftRevision;
        if (IsDisposed)
        {
            return Result(revision, MongoPrepareOutcome.Cancelled);
        }
        if (drafts.Count == 0)
        {
            return Result(revision, MongoPrepareOutcome.NoOp);
        }
        var token = Lifetime.Token;
        MongoPreparedEdit edit;
        try
        {
            // The lengths are summed as long so that many large drafts cannot overflow int.
            edit = drafts.Sum(d => (long)d.Text.Length) <= 65_536
                ? Prepare(drafts, revision, token)
                : await Task.Run(() => Prepare(drafts, revision, token), token);
        }
        catch (OperationCanceledException)
        {
            return Result(revision, MongoPrepareOutcome.Cancelled);
        }
        return IsDisposed || DraftRevision != revision
            ? Result(revision, MongoPrepareOutcome.Stale)
            : edit;
    }

    private MongoPreparedEdit Result(long revision, MongoPrepareOutcome outcome)
    {
        return new MongoPreparedEdit(this, revision, outcome);
    }

    /// <summary>
    /// Each draft collects its patches in its own list, so a rejected row adds no partial patches
    /// and only its index is recorded. The outcome is NoOp whenever no patches result, even if some
    /// rows were invalid.
    /// </summary>
    private MongoPreparedEdit Prepare(
        IReadOnlyList<MongoDocumentDraft> drafts,
        long revision,
        CancellationToken token)
    {
        var patches = new List<MongoCellPatch>();
        var invalidRows = new List<int>();
        var keysChanged = false;
        foreach (var draft in drafts)
        {
            token.ThrowIfCancellationRequested();
            var rowPatches = new List<MongoCellPatch>();
            if (PrepareRow(draft, rowPatches, ref keysChanged))
            {
                patches.AddRange(rowPatches);
            }
            else
            {
                invalidRows.Add(draft.Row);
            }
        }
        return new MongoPreparedEdit(
            this,
            revision,
            patches.Count == 0 ? MongoPrepareOutcome.NoOp : MongoPrepareOutcome.Valid,
            patches,
            invalidRows,
            keysChanged);
    }

    /// <summary>
    /// Returns false to reject the row. Draft properties are matched to projected columns, and each
    /// matched name is removed from values so that whatever remains are new fields. keysChanged is
    /// set instead of a patch being made when the policy does not save key changes but keys were
    /// added or removed.
    /// </summary>
    private bool PrepareRow(MongoDocumentDraft draft, List<MongoCellPatch> patches, ref bool keysChanged)
    {
        var projected = Projection.Rows[draft.Row];
        if (MongoJsonText.Document(Projection, draft.Row).Length > MongoJsonText.EditableCharacterLimit)
        {
            return false;
        }
        var shouldSaveKeys = Projection.Policy.SavesKeyChanges;
        try
        {
            // Raises the depth limit above System.Text.Json's default of 64 so deeply nested
            // documents still parse.
            using var document = JsonDocument.Parse(draft.Text, new JsonDocumentOptions { MaxDepth = 512 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            var names = new List<string>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // JsonDocument allows duplicate property names; here a duplicate rejects the row
                // rather than choosing one of the values.
                if (values.ContainsKey(property.Name))
                {
                    return false;
                }
                values.Add(property.Name, property.Value);
                // Keeps the draft's property order for the leftover-field pass, which the
                // dictionary does not track.
                names.Add(property.Name);
            }
            for (var column = 0; column < Projection.Columns.Length; column++)
            {
                var name = Projection.Columns[column].Name;
                var current = projected.Values[column].State;
                var exists = values.TryGetValue(name, out var value);
                if (exists)
                {
                    values.Remove(name);
                }
                // On an existing row, a read-only column must still be present and display the
                // same value, and _id also needs an original identity. Anything else rejects the
                // whole row.
                if (Projection.Policy.IsReadOnly(name) && !projected.Row.WillInsert)
                {
                    if (exists && SameDisplayedValue(ReadValue(value), current) &&
                        (name != "_id" || projected.OriginalIdentity != null))
                    {
                        continue;
                    }
                    return false;
                }
                // A column missing from the draft is a removal, unless the row is new and the
                // value would not have been rendered anyway. When key changes are saved, this
                // becomes a Missing patch unless the value is already Missing; otherwise it only
                // flags keysChanged.
                if (!exists)
                {
                    if (!projected.Row.WillInsert || !MongoJsonText.AbsentFromNew(current))
                    {
                        if (!shouldSaveKeys)
                        {
                            keysChanged = true;
                        }
                        else if (current.Kind != MongoValueKind.Missing)
                        {
                            patches.Add(new MongoCellPatch(draft.Row, column,
                                new MongoCellState(MongoValueKind.Missing, null, null,
                                    MongoEditSource.LegacyTextEdit, true, false, false)));
                        }
                    }
                    continue;
                }
                // If the current value is invalid and the draft still holds the same raw text
                // after trimming, the cell was not touched, so it is not overwritten.
                if (!current.IsValid && string.Equals(value.GetRawText().Trim(),
                    current.Text?.Trim(), StringComparison.Ordinal))
                {
                    continue;
                }
                // On a new row, a null typed for a column that had been absent must still be
                // patched, because SameDisplayedValue treats Missing, Constant and Null as equal
                // and would otherwise drop it.
                var insertedNull = shouldSaveKeys && projected.Row.WillInsert &&
                    MongoJsonText.AbsentFromNew(current) && value.ValueKind == JsonValueKind.Null;
                var inferred = ReadValue(value, insertedNull);
                if (insertedNull || !SameDisplayedValue(inferred, current))
                {
                    patches.Add(new MongoCellPatch(draft.Row, column, inferred));
                }
            }
            // Leftover names are fields in the draft that match no column. They are taken in draft
            // order and snapshotted with ToList. With key saving, each becomes a named patch
            // marked as an explicit null; otherwise it only flags keysChanged.
            foreach (var name in names.Where(values.ContainsKey).ToList())
            {
                if (Projection.Policy.IsReadOnly(name) && !projected.Row.WillInsert)
                {
                    return false;
                }
                if (shouldSaveKeys)
                {
                    patches.Add(new MongoCellPatch(draft.Row, name, ReadValue(values[name], true)));
                }
                else
                {
                    keysChanged = true;
                }
            }
            return true;
        }
        // Malformed JSON is expected during editing and not a product failure.
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps each JSON kind to a valid cell state. Numbers keep their raw text, so a literal such as
    /// 1.50 keeps its written form. If minifying an object or array returns null, or the kind is
    /// Undefined, a JsonException is thrown, which PrepareRow turns into a rejected row.
    /// </summary>
    private static MongoCellState ReadValue(JsonElement value, bool explicitNull = false)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => new MongoCellState(MongoValueKind.String, value.GetString(), null,
                MongoEditSource.LegacyTextEdit, true, false, false),
            JsonValueKind.Number => new MongoCellState(MongoValueKind.Number, value.GetRawText(), null,
                MongoEditSource.LegacyTextEdit, true, false, false),
            JsonValueKind.True => new MongoCellState(MongoValueKind.Bool, "true", null,
                MongoEditSource.LegacyTextEdit, true, false, false),
            JsonValueKind.False => new MongoCellState(MongoValueKind.Bool, "false", null,
                MongoEditSource.LegacyTextEdit, true, false, false),
            JsonValueKind.Null => new MongoCellState(MongoValueKind.Null, null, null,
                MongoEditSource.LegacyTextEdit, true, false, explicitNull),
            // The draft may contain pretty whitespace. Store the actual JSON value
            // instead of an indentation artifact.
            JsonValueKind.Object or JsonValueKind.Array => TPJson.MinifyJsonString(value.GetRawText()) is { } text
                ? new MongoCellState(
                    value.ValueKind == JsonValueKind.Object ? MongoValueKind.Object : MongoValueKind.Array,
                    text, null, MongoEditSource.LegacyTextEdit, true, false, false)
                : throw new JsonException(),
            _ => throw new JsonException(),
        };
    }

    /// <summary>
    /// Missing and Constant are displayed as null, so they compare equal to Null and to each other.
    /// </summary>
    private static MongoValueKind DisplayKind(MongoValueKind kind)
    {
        return kind == MongoValueKind.Missing || kind == MongoValueKind.Constant
            ? MongoValueKind.Null : kind;
    }

    /// <summary>
    /// Compares values as the user sees them, checking in this order: validity and display kind;
    /// null-like values are always equal; JSON-encoded strings are decoded first; booleans go
    /// through Serialize; then exact text. Objects and arrays that still differ are compared in
    /// minified form, so formatting-only differences do not count as an edit.
    /// </summary>
    internal static bool SameDisplayedValue(MongoCellState a, MongoCellState b)
    {
        if (!a.IsValid || !b.IsValid || DisplayKind(a.Kind) != DisplayKind(b.Kind))
        {
            return false;
        }
        if (DisplayKind(a.Kind) == MongoValueKind.Null)
        {
            return true;
        }
        // Only a.Kind is tested, because matching display kinds already force b to be a String
        // too.
        if ((a.Kind == MongoValueKind.String && (a.JsonEncodedString || b.JsonEncodedString)))
        {
            return DecodedString(a) == DecodedString(b);
        }
        if (a.Kind == MongoValueKind.Bool)
        {
            return MongoDocumentShape.Serialize(a) == MongoDocumentShape.Serialize(b);
        }
        if (string.Equals(a.Text, b.Text, StringComparison.Ordinal))
        {
            return true;
        }
        if (a.Kind != MongoValueKind.Object && a.Kind != MongoValueKind.Array)
        {
            return false;
        }
        var left = TPJson.MinifyJsonString(a.Text ?? "");
        return left != null &&
            string.Equals(left, TPJson.MinifyJsonString(b.Text ?? ""), StringComparison.Ordinal);
    }

    /// <summary>
    /// A JSON-encoded Text holds a JSON string literal, so it is parsed and its decoded value
    /// returned.
    /// </summary>
    private static string? DecodedString(MongoCellState state)
    {
        if (!state.JsonEncodedString)
        {
            return state.Text;
        }
        using var document = JsonDocument.Parse(state.Text!);
        return document.RootElement.GetString();
    }

    /// <summary>
    /// Refuses invalid, disposed or stale edits, and any edit made after the projection stopped
    /// being current. A Valid edit whose revision was already accepted is also refused, while a
    /// NoOp with that revision still passes.
    /// </summary>
    internal bool IsApplicable(MongoPreparedEdit edit)
    {
        if (!edit.IsValid || IsDisposed || edit.Revision != DraftRevision || !Projection.IsCurrent())
        {
            return false;
        }
        return edit.Outcome != MongoPrepareOutcome.Valid || edit.Revision != LastAcceptedTextRevision;
    }

    /// <summary>
    /// For each patch, resolves the row the write will land on. If that is the projection's own row
    /// with an unchanged shape revision, nothing more is checked. Otherwise the target's value must
    /// still match what the draft started from, including the Constant flag, and any mismatch
    /// rejects the whole edit.
    /// </summary>
    internal bool Validate(MongoPreparedEdit edit, MongoEditTargets targets)
    {
        if (!IsApplicable(edit))
        {
            return false;
        }
        foreach (var patch in edit.Patches)
        {
            var projected = Projection.Rows[patch.RowIndex];
            var target = targets.Resolve(Projection.Item, projected);
            if (!MongoDocumentShape.TryGet(target, out var shape))
            {
                return false;
            }
            if (!ReferenceEquals(target, projected.Row) || shape.Revision != projected.Revision)
            {
                if (patch.ColumnIndex < 0)
                {
                    // For a named field, the target's value (Missing when it has no such column)
                    // is compared with the value saved in NamedValues, again as Missing when
                    // absent.
                    var name = patch.Name(Projection);
                    var targetColumn = target.AllColumns.FirstOrDefault(c => c.Name == name);
                    var targetValue = targetColumn == null
                        ? new MongoCellState(MongoValueKind.Missing, null, null,
                            MongoEditSource.LegacyTextEdit, true, false, false)
                        : shape.Effective(target, targetColumn);
                    var original = projected.NamedValues.TryGetValue(name, out var saved) ? saved :
                        new MongoCellState(MongoValueKind.Missing, null, null,
                            MongoEditSource.LegacyTextEdit, true, false, false);
                    if (targetValue.Kind == original.Kind &&
                        targetValue.Constant == original.Constant && SameDisplayedValue(targetValue, original))
                    {
                        continue;
                    }
                    return false;
                }
                // When the target has no matching column, a projected column with a negative Index
                // counts as Missing. Otherwise the value comes from the projected row's own shape.
                var targetColumn2 = MongoEditCoordinator.ColumnFor(target, Projection.Columns[patch.ColumnIndex]);
                MongoCellState targetValue2;
                if (targetColumn2 != null)
                {
                    targetValue2 = shape.Effective(target, targetColumn2);
                }
                else if (Projection.Columns[patch.ColumnIndex].Index < 0)
                {
                    targetValue2 = new MongoCellState(MongoValueKind.Missing, null, null,
                        MongoEditSource.LegacyTextEdit, true, false, false);
                }
                else
                {
                    if (!MongoDocumentShape.TryGet(projected.Row, out var originalShape))
                    {
                        return false;
                    }
                    targetValue2 = originalShape.Effective(projected.Row, Projection.Columns[patch.ColumnIndex]);
                }
                var originalValue = projected.Values[patch.ColumnIndex].State;
                if (targetValue2.Constant != originalValue.Constant ||
                    !SameDisplayedValue(targetValue2, originalValue))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Column patches replace the projected cell, and every patch is also stored in NamedValues by
    /// name. Recording the revision afterwards makes IsApplicable refuse this same edit later.
    /// </summary>
    internal void Accept(MongoPreparedEdit edit)
    {
        foreach (var patch in edit.Patches)
        {
            var projected = Projection.Rows[patch.RowIndex];
            if (patch.ColumnIndex >= 0)
            {
                projected.Values[patch.ColumnIndex] = new MongoProjectedValue(patch.Value);
            }
            projected.NamedValues[patch.Name(Projection)] = patch.Value;
        }
        LastAcceptedTextRevision = edit.Revision;
    }
}

/// <summary>
/// Built once per batch of edits. For each distinct item, it indexes every row pending update by
/// its identity key, and a later row with the same key replaces an earlier one.
/// </summary>
internal sealed class MongoEditTargets
{
    private readonly Dictionary<(SQLItem Item, string Identity), RowInterface> Pending = new();

    internal MongoEditTargets(IReadOnlyList<MongoPreparedEdit> edits)
    {
        foreach (var item in edits.Select(e => e.Session.Projection.Item).Distinct())
        {
            foreach (var row in item.WillUpdateRows)
            {
                var identity = MongoDocumentShape.IdentityKey(row);
                if (identity != null)
                {
                    Pending[(item, identity)] = row;
                }
            }
        }
    }

    /// <summary>
    /// A row whose original identity matches a pending update resolves to that pending row. Any
    /// other row, including one without an identity, resolves to itself.
    /// </summary>
    internal RowInterface Resolve(SQLItem item, MongoProjectedRow row)
    {
        return row.OriginalIdentity != null &&
            Pending.TryGetValue((item, row.OriginalIdentity.Json), out var target)
                ? target
                : row.Row;
    }
}
