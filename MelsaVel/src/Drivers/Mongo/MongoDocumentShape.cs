/*
 * Keeps Mongo value kinds for each row and column alongside the generic SQL row storage. It
 * attaches that side state to rows and result items through weak tables, so it lives only as long
 * as they do. Each row's shape holds the baseline kinds from load plus overrides for edited cells;
 * Effective combines these with the row's raw and last-raw text, and IsDirty compares the result
 * with the baseline to set the row's modified flags. Reconcile, Merge and Mirror push edits
 * through the overrides and register each row that still has overrides under its item;
 * CapturePromotion later folds those overrides into the baseline, and Discard drops them. Fields
 * missing from the schema become private columns with negative indexes until
 * RebindDiscoveredFields moves them onto schema columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.Mongo;

internal sealed class MongoDocumentShape
{
    /// <summary>
    /// A row with no entry here counts as non-Mongo: Merge falls back to the row's own merge, and
    /// SameIdentity compares only the values.
    /// </summary>
    private static readonly ConditionalWeakTable<RowInterface, MongoDocumentShape> Shapes = new();
    /// <summary>
    /// For each item, the rows that still carry overrides; Discard, CapturePromotion,
    /// TransferDetached and ReleaseViewAliases all act through this set.
    /// </summary>
    private static readonly ConditionalWeakTable<SQLItem, HashSet<RowInterface>> Registries = new();
    /// <summary>
    /// Per-item change callbacks, raised only from Reconcile.
    /// </summary>
    private static readonly ConditionalWeakTable<SQLItem, Observers> ItemObservers = new();

    /// <summary>
    /// Adds the callback to the item's multicast delegate and returns an action that unsubscribes
    /// that same callback. It fires only when Reconcile finds that a column's effective state is a
    /// different object from the stored override.
    /// </summary>
    internal static Action ObserveLegacyChanges(
        SQLItem item,
        Action<RowInterface, ColumnInterface> callback)
    {
        var observers = ItemObservers.GetValue(item, key => new Observers());
        observers.Changed += callback;
        return () => observers.Changed -= callback;
    }

    private sealed class Observers
    {
        internal Action<RowInterface, ColumnInterface> Changed;
    }
    /// <summary>
    /// Kinds as loaded, keyed by column index; an index with no entry reads as Missing through
    /// BaselineKind.
    /// </summary>
    private readonly Dictionary<int, MongoValueKind> baseline;
    internal const string IdentityField = "_id";
    /// <summary>
    /// Columns whose baseline text is a JSON-encoded string; this sets JsonEncodedString on states
    /// built from the baseline.
    /// </summary>
    private readonly HashSet<int> encodedBaselineStrings = [];
    /// <summary>
    /// Columns whose baseline state is reported with IsValid false.
    /// </summary>
    private readonly HashSet<int> unverifiedBaseline = [];
    private readonly Dictionary<int, MongoCellState> overrides = [];
    /// <summary>
    /// Set once a negative-index private column is added, so RebindDiscoveredFields can return
    /// early for rows that have none.
    /// </summary>
    private bool hasRestoredFields;

    private MongoDocumentShape(Dictionary<int, MongoValueKind> kinds = null)
    {
        baseline = kinds ?? [];
    }

    /// <summary>
    /// Incremented by Mirror, Restore, SetTyped, Discard, promotion, and by Reconcile when a
    /// column's state object changes; TransferDetached carries it over.
    /// </summary>
    internal long Revision { get; private set; }

    internal MongoValueKind BaselineKind(int column)
    {
        return baseline.TryGetValue(column, out var kind)
            ? kind
            : MongoValueKind.Missing;
    }
    

    internal static bool TryGet(RowInterface row, out MongoDocumentShape shape)
    {
        return Shapes.TryGetValue(row, out shape);
    }

    /// <summary>
    /// True only when the row has a shape and an "_id" column whose baseline kind is not Missing,
    /// so an _id that exists only through edits does not count.
    /// </summary>
    internal static bool HasDocumentIdentity(RowInterface row)
    {
        return TryGet(row, out var shape)
            && row.AllColumns.Any(c => c.Name == IdentityField
                && shape.BaselineKind(c.Index)
                    != MongoValueKind.Missing);
    }

    /// <summary>
    /// Builds the identity JSON from the baseline kind and the raw text, not the last-raw text, so
    /// edits after load leave the key unchanged. Returns null when there is no shape, no "_id"
    /// column, or a Missing baseline.
    /// </summary>
    internal static string IdentityKey(RowInterface row)
    {
        if (!TryGet(row, out var shape)) return null;
        var column = row.AllColumns.FirstOrDefault(
            c => c.Name == IdentityField);
        if (column == null
            || shape.BaselineKind(column.Index) == MongoValueKind.Missing)
        {
            return null;
        }

        return new MongoCellState(
            shape.BaselineKind(column.Index),
            row.Raw(column.Index),
            null,
            MongoEditSource.LegacyTextEdit,
            true,
            false,
            false).Json;
    }

    /// <summary>
    /// Looks up by name among the visible columns first, then in the sparse columns of compact or
    /// full rows; other row types get only the name lookup, and null means no match.
    /// </summary>
    internal static ColumnInterface ResolveColumn(
        RowInterface row, ColumnInterface source)
    {
        var direct = row.AllColumns.FirstOrDefault(
            c => c.Name == source.Name);
        if (direct != null) return direct;
        var sparse = row is CompactRowData compact
            ? compact.SparseColumns
            : (row as RowData)?.SparseColumns;
        return sparse?.TryGet(source.Name, out var restored) == true
            ? restored
            : null;
    }

    private static ColumnInterface RestoreMissingColumn(
        RowInterface row, ColumnInterface source)
    {
        return AddPrivateColumn(
            row, source.Name, source);
    }

    /// <summary>
    /// Reuses a visible column with the same name. Otherwise it adds a private column that copies
    /// the template's metadata but is typed MG_unknown.
    /// </summary>
    internal static ColumnInterface AddField(
        RowInterface row, string name, ColumnInterface template)
    {
        return row.AllColumns.FirstOrDefault(c => c.Name == name)
            ?? AddPrivateColumn(
                row,
                name,
                template,
                DataType.MG_unknown);
    }

    private static ColumnInterface AddPrivateColumn(
        RowInterface row,
        string name,
        ColumnInterface source,
        DataType? type = null)
    {
        // Takes the first free negative index counting down from -1; if -1 and -2 are taken it
        // uses -3. Negative indexes keep these fields apart from schema columns, and
        // RebindDiscoveredFields finds them by Index < 0.
        var index = -1;
        while (row.AllColumns.Any(c => c.Index == index)) index--;
        // Org_Name keeps the source's original name only when the new name matches the source's
        // name; otherwise it uses the new name.
        var restored = new ColumnData(
            name,
            index,
            source.Charset,
            source.TypeID,
            source.Size,
            type ?? source.Type,
            name == source.Name ? source.Org_Name : name,
            source.Org_TableOid,
            source.Org_Schema,
            source.Org_Table)
        {
            ForeignKeys = source.ForeignKeys,
            DefinedType = source.DefinedType,
        };
        // Only compact and full row storage can hold restored fields; any other row throws before
        // a shape is created or marked.
        if (row is CompactRowData compact)
        {
            compact.AddMongoRestoredField(restored);
        }
        else if (row is RowData full)
        {
            full.AddMongoRestoredField(restored);
        }
        else
        {
            throw new InvalidOperationException(
                "Unsupported Mongo row storage.");
        }
        // Creates an empty shape when the row has none, so even a row that was never attached
        // gains one here.
        Shapes.GetValue(row, _ => new MongoDocumentShape())
            .hasRestoredFields = true;
        // Returns the column as the row now exposes it, found again by the reserved index.
        return row.AllColumns.First(c => c.Index == index);
    }

    /// <summary>
    /// When the destination already resolves the column, it is returned and nothing is copied.
    /// Otherwise a private column is added, the source's raw text is copied into it, and the
    /// source's baseline kind and flags are moved from the source index to the new index.
    /// </summary>
    internal static ColumnInterface ImportColumnBaseline(
        RowInterface destination,
        RowInterface source,
        ColumnInterface column)
    {
        var existing = ResolveColumn(destination, column);
        if (existing != null) return existing;
        var restored = RestoreMissingColumn(destination, column);
        destination.Set(source.Raw(column.Index), restored.Index);
        var shape = Shapes.GetValue(destination, _ => new MongoDocumentShape());
        if (TryGet(source, out var sourceShape))
        {
            shape.baseline[restored.Index] = sourceShape.BaselineKind(column.Index);
            if (sourceShape.encodedBaselineStrings.Contains(column.Index))
            {
                shape.encodedBaselineStrings.Add(restored.Index);
            }
            if (sourceShape.unverifiedBaseline.Contains(column.Index))
            {
                shape.unverifiedBaseline.Add(restored.Index);
            }
        }
        return restored;
    }

    /// <summary>
    /// Moves each temporary field whose name now appears among the sparse columns onto that
    /// permanent column. This carries over its raw value, baseline kind, flags and effective state,
    /// then deletes the temporary bookkeeping and the temporary column.
    /// </summary>
    internal static void RebindDiscoveredFields(RowInterface row)
    {
        if (!TryGet(row, out var shape) || !shape.hasRestoredFields) return;
        var sparse = row is CompactRowData compact
            ? compact.SparseColumns
            : (row as RowData)?.SparseColumns;
        if (sparse == null) return;
        // Snapshotted with ToArray because the loop removes columns from AllColumns.
        foreach (var temporary in row.AllColumns.Where(c => c.Index < 0).ToArray())
        {
            if (!sparse.TryGet(temporary.Name, out var permanent)) continue;
            // Preserve the temporary field's dirty state, raw value, and any
            // computing-display state while moving it to its schema column.
            var state = shape.Effective(row, temporary);
            var raw = row.Raw(temporary.Index);
            // The permanent column's pending edit is cleared and the raw value installed first, so
            // that Mirror can reapply the captured edit on top.
            row.Update(null, permanent.Index);
            row.Set(raw, permanent.Index);
            shape.baseline[permanent.Index] = shape.BaselineKind(temporary.Index);
            // Both flags are overwritten either way, so stale flags already on the permanent index
            // do not survive the move.
            if (shape.encodedBaselineStrings.Contains(temporary.Index))
            {
                shape.encodedBaselineStrings.Add(permanent.Index);
            }
            else
            {
                shape.encodedBaselineStrings.Remove(permanent.Index);
            }
            if (shape.unverifiedBaseline.Contains(temporary.Index))
            {
                shape.unverifiedBaseline.Add(permanent.Index);
            }
            else
            {
                shape.unverifiedBaseline.Remove(permanent.Index);
            }
            shape.Mirror(row, permanent, state);
            shape.overrides.Remove(temporary.Index);
            shape.baseline.Remove(temporary.Index);
            shape.encodedBaselineStrings.Remove(temporary.Index);
            shape.unverifiedBaseline.Remove(temporary.Index);
            if (row is CompactRowData discoveredCompact)
            {
                discoveredCompact.RemoveMongoRestoredField(temporary.Index);
            }
            else if (row is RowData discoveredFull)
            {
                discoveredFull.RemoveMongoRestoredField(temporary.Index);
            }
        }
        // Stays true only if some temporary column found no permanent match.
        shape.hasRestoredFields =
            row.AllColumns.Any(c => c.Index < 0);
    }

    /// <summary>
    /// Writes the constant or the text into the row. It then stores a fresh state built from what
    /// the row now reports (LastRaw and Constant), so the override matches the row, and derives the
    /// modified flag from IsDirty.
    /// </summary>
    internal void Mirror(
        RowInterface row,
        ColumnInterface column,
        MongoCellState value)
    {
        if (value.Constant != null)
        {
            row.UpdateConstant(value.Constant, column.Index);
        }
        else
        {
            row.Update(value.Text, column.Index);
        }
        overrides[column.Index] = new MongoCellState(
            value.Kind,
            row.LastRaw(column.Index),
            row.Constant(column.Index),
            value.Source,
            value.IsValid,
            value.JsonEncodedString,
            value.ExplicitNull);
        row.SetFieldModified(
            IsDirty(row, column.Index, overrides[column.Index]),
            column.Index);
        Revision++;
    }

    /// <summary>
    /// Drops the given rows from the item's registry, except those listed in WillUpdateRows.
    /// </summary>
    internal static void ReleaseViewAliases(
        SQLItem item,
        IEnumerable<RowInterface> rows)
    {
        if (!Registries.TryGetValue(item, out var registry)) return;
        var committed = new HashSet<RowInterface>(item.WillUpdateRows);
        foreach (var row in rows)
        {
            if (committed.Contains(row)) continue;
            registry.Remove(row);
        }
    }

    /// <summary>
    /// The value comparison decides first. If both rows have shapes, every key's baseline kind must
    /// also match, so equal text with a String baseline on one side and a Missing baseline on the
    /// other is not the same identity.
    /// </summary>
    internal static bool SameIdentity(
        RowInterface left, RowInterface right, List<int> keys)
    {
        if (!left.Compare(right, keys)) return false;
        if (!TryGet(left, out var leftShape) || !TryGet(right, out var rightShape))
            return true;
        return keys.All(key =>
            leftShape.BaselineKind(key) == rightShape.BaselineKind(key));
    }

    /// <summary>
    /// A key column that one row lacks counts as Missing for that row.
    /// </summary>
    internal static bool SameIdentity(
        RowInterface left, RowInterface right, List<string> keys)
    {
        if (!left.Compare(right, keys)) return false;
        if (!TryGet(left, out var leftShape) || !TryGet(right, out var rightShape))
            return true;

        var leftColumns = left.AllColumns;
        var rightColumns = right.AllColumns;
        foreach (var key in keys)
        {
            var leftColumn = leftColumns.FirstOrDefault(c => c.Name == key);
            var rightColumn = rightColumns.FirstOrDefault(c => c.Name == key);
            var leftKind = leftColumn == null
                ? MongoValueKind.Missing
                : leftShape.BaselineKind(leftColumn.Index);
            var rightKind = rightColumn == null
                ? MongoValueKind.Missing
                : rightShape.BaselineKind(rightColumn.Index);
            if (leftKind != rightKind) return false;
        }
        return true;
    }

    /// <summary>
    /// ConditionalWeakTable.Add throws if the row already has a shape, for example one created
    /// earlier by AddPrivateColumn.
    /// </summary>
    internal static void Attach(RowInterface row, Dictionary<int, MongoValueKind> kinds)
    {
        Shapes.Add(row, new MongoDocumentShape(kinds));
    }

    /// <summary>
    /// Three tiers. A stored override is used while it still Matches the row. With no override and
    /// an unmodified column, a state is built from the baseline and the raw text. Otherwise the
    /// kind is inferred by ResolveLegacy from LastRaw and Constant, using the override's kind, or
    /// else the baseline kind, as the prior.
    /// </summary>
    internal MongoCellState Effective(RowInterface row, ColumnInterface column)
    {
        var index = column.Index;
        if (overrides.TryGetValue(index, out var state)
            && state.Matches(row, index))
        {
            return state;
        }
        // An override that exists but no longer matches skips this branch even when the row is
        // unmodified.
        if (state == null && !row.IsModified(index))
        {
            return new MongoCellState(
                BaselineKind(index),
                row.Raw(index),
                null,
                MongoEditSource.LegacyTextEdit,
                !unverifiedBaseline.Contains(index),
                encodedBaselineStrings.Contains(index),
                false);
        }
        return ResolveLegacy(
            state?.Kind ?? BaselineKind(index),
            row.LastRaw(index),
            row.Constant(index),
            column.Type);
    }

    /// <summary>
    /// Returns the stored override or null; pairs with Restore.
    /// </summary>
    internal MongoCellState Capture(int column)
    {
        return overrides.TryGetValue(column, out var state) ? state : null;
    }

    /// <summary>
    /// A null state removes the override. Otherwise the saved kind and flags are re-anchored to the
    /// row's current LastRaw and Constant with the HistoryRestore source. The modified flag is
    /// recomputed only in the non-null case.
    /// </summary>
    internal void Restore(RowInterface row, int column, MongoCellState state)
    {
        if (state == null) overrides.Remove(column);
        else
        {
            overrides[column] = new MongoCellState(
                state.Kind,
                row.LastRaw(column),
                row.Constant(column),
                MongoEditSource.HistoryRestore,
                state.IsValid,
                state.JsonEncodedString,
                state.ExplicitNull);
        }
        if (state != null)
        {
            row.SetFieldModified(
                IsDirty(row, column, overrides[column]),
                column);
        }
        Revision++;
    }

    /// <summary>
    /// Records the caller's kind as valid and not JSON-encoded; explicitNull marks a deliberate
    /// null so that IsDirty can treat adding it as a change.
    /// </summary>
    internal void SetTyped(
        RowInterface row,
        ColumnInterface column,
        MongoValueKind kind,
        string value,
        bool explicitNull = false)
    {
        row.Update(value, column.Index);
        overrides[column.Index] = new MongoCellState(
            kind,
            row.LastRaw(column.Index),
            row.Constant(column.Index),
            MongoEditSource.TypedDocumentEdit,
            true,
            false,
            explicitNull);
        row.SetFieldModified(
            IsDirty(row, column.Index, overrides[column.Index]),
            column.Index);
        Revision++;
    }

    /// <summary>
    /// Dirty if a constant is set, if LastRaw differs ordinally from Raw, or if the projected kinds
    /// differ. It is also dirty when a present field becomes Missing, or when an explicit Null is
    /// added where the baseline is Missing. Example: with a Missing baseline, a plain Null state
    /// and unchanged text is clean, but the same state with ExplicitNull is dirty.
    /// </summary>
    private bool IsDirty(
        RowInterface row, int column, MongoCellState state)
    {
        return row.Constant(column) != null
            || !string.Equals(
                row.LastRaw(column),
                row.Raw(column),
                StringComparison.Ordinal)
            || ProjectedKind(state.Kind) != ProjectedKind(BaselineKind(column))
            || (state.Kind == MongoValueKind.Missing
                && BaselineKind(column) != MongoValueKind.Missing)
            || (state.ExplicitNull
                && state.Kind == MongoValueKind.Null
                && BaselineKind(column) == MongoValueKind.Missing);
    }

    /// <summary>
    /// Maps Missing to Null so that the kind comparison in IsDirty treats an absent field and a
    /// null one alike.
    /// </summary>
    private static MongoValueKind ProjectedKind(MongoValueKind kind)
    {
        return kind == MongoValueKind.Missing
            ? MongoValueKind.Null
            : kind;
    }

    /// <summary>
    /// Skips rows with no shape and rows pending insert. It visits columns that have an override,
    /// or that are modified and belong to the item. For each it recomputes the effective state,
    /// keeps the override only while the column is dirty, and notifies observers on change;
    /// finally, registry membership follows whether any overrides remain.
    /// </summary>
    internal static void Reconcile(
        SQLItem item, RowInterface row)
    {
        if (!TryGet(row, out var shape)) return;
        if (row.WillInsert) return;
        foreach (var column in row.AllColumns)
        {
            if (!shape.overrides.ContainsKey(column.Index)
                && (!row.IsModified(column.Index)
                    || !item.ContainColumn(column)))
            {
                continue;
            }
            var state = shape.Effective(row, column);
            var previous = shape.overrides.TryGetValue(column.Index, out var saved)
                ? saved
                : null;
            // Effective returns the stored instance while it still matches, so a different
            // reference means a newly derived state.
            var changed = !ReferenceEquals(previous, state);
            if (changed) shape.Revision++;
            var dirty = shape.IsDirty(row, column.Index, state);
            row.SetFieldModified(dirty, column.Index);
            if (dirty) shape.overrides[column.Index] = state;
            else shape.overrides.Remove(column.Index);
            if (changed && ItemObservers.TryGetValue(item, out var observers))
            {
                observers.Changed?.Invoke(row, column);
            }
        }
        var set = Registries.GetOrCreateValue(item);
        if (shape.overrides.Count == 0) set.Remove(row);
        else set.Add(row);
    }

    /// <summary>
    /// Falls back to the row's own Merge unless both rows have shapes, and a self-merge only
    /// reconciles. Otherwise each modified source column's effective state is mirrored onto the
    /// destination, adding private columns for fields it lacks. WillDelete is then copied, the
    /// source leaves the registry, the destination is reconciled, and the count of its column
    /// changes is returned.
    /// </summary>
    internal static int Merge(
        SQLItem item, RowInterface destination, RowInterface source)
    {
        if (!TryGet(destination, out var shape)
            || !TryGet(source, out var origin))
        {
            return destination.Merge(source);
        }
        if (ReferenceEquals(destination, source))
        {
            Reconcile(item, destination);
            return destination.ColumnChanges(item).Count;
        }

        // Materialized before any writes to the destination.
        foreach (var (column, state) in source.AllColumns
            .Where(c => source.IsModified(c.Index))
            .Select(c => (c, origin.Effective(source, c)))
            .ToArray())
        {
            var destinationColumn =
                ResolveColumn(destination, column)
                    ?? RestoreMissingColumn(destination, column);
            shape.Mirror(destination, destinationColumn, state);
        }
        destination.WillDelete = source.WillDelete;
        if (Registries.TryGetValue(item, out var set)) set.Remove(source);
        Reconcile(item, destination);
        return destination.ColumnChanges(item).Count;
    }

    /// <summary>
    /// Copies every collection into a new shape rather than sharing it. The destination must not
    /// already have a shape, because Shapes.Add throws on a duplicate.
    /// </summary>
    internal static void TransferDetached(
        SQLItem item,
        RowInterface source,
        RowInterface destination)
    {
        if (ReferenceEquals(source, destination)) return;
        if (!TryGet(source, out var originShape)) return;
        // Clone immutable baselines and transient cell states without
        // committing, marking the destination modified, or keeping the disposed
        // source row alive through the registry.
        var shape = new MongoDocumentShape
        {
            Revision = originShape.Revision,
            hasRestoredFields = originShape.hasRestoredFields,
        };
        foreach (var pair in originShape.baseline)
        {
            shape.baseline.Add(pair.Key, pair.Value);
        }
        foreach (var column in originShape.encodedBaselineStrings)
        {
            shape.encodedBaselineStrings.Add(column);
        }
        foreach (var column in originShape.unverifiedBaseline)
        {
            shape.unverifiedBaseline.Add(column);
        }
        foreach (var pair in originShape.overrides)
        {
            shape.overrides.Add(pair.Key, pair.Value);
        }
        Shapes.Add(destination, shape);
        // The destination takes the source's place in the registry only if it carries overrides.
        if (Registries.TryGetValue(item, out var registry))
        {
            registry.Remove(source);
            if (shape.overrides.Count > 0) registry.Add(destination);
        }
    }

    /// <summary>
    /// Clears the overrides of every registered row that still has a shape and bumps its revision;
    /// baselines and row values are not touched here.
    /// </summary>
    internal static void Discard(SQLItem item)
    {
        if (!Registries.TryGetValue(item, out var registry)) return;
        foreach (var row in registry)
        {
            if (!TryGet(row, out var shape)) continue;
            shape.overrides.Clear();
            shape.Revision++;
        }
        registry.Clear();
    }

    /// <summary>
    /// Snapshots now and applies later, returning a no-op when the item has no registry. For each
    /// registered row that passes include, valid overrides become new baseline kinds, with Constant
    /// mapped to Null. Invalid and encoded column indexes are kept for the returned action.
    /// </summary>
    internal static Action CapturePromotion(
        SQLItem item,
        Func<RowInterface, bool> include = null)
    {
        if (!Registries.TryGetValue(item, out var registry)) return () => { };
        var accepted = registry
            .Where(row => (include == null || include(row))
                && TryGet(row, out _))
            .Select(row =>
            {
                TryGet(row, out var shape);
                return (
                    Row: row,
                    Kinds: shape.overrides.Where(p => p.Value.IsValid).ToDictionary(
                        p => p.Key,
                        p => p.Value.Kind == MongoValueKind.Constant
                            ? MongoValueKind.Null
                            : p.Value.Kind),
                    Invalid: shape.overrides
                        .Where(p => !p.Value.IsValid)
                        .Select(p => p.Key)
                        .ToArray(),
                    Encoded: shape.overrides
                        .Where(p => p.Value.IsValid
                            && p.Value.JsonEncodedString)
                        .Select(p => p.Key)
                        .ToArray());
            })
            .ToArray();
        return () =>
        {
            foreach (var entry in accepted)
            {
                if (!TryGet(entry.Row, out var shape)) continue;
                // The row's pending changes are applied before its baseline kinds are rewritten.
                if (entry.Row.IsModified()) entry.Row.ApplyChanges();
                foreach (var pair in entry.Kinds)
                {
                    shape.baseline[pair.Key] = pair.Value;
                    shape.overrides.Remove(pair.Key);
                    shape.encodedBaselineStrings.Remove(pair.Key);
                    shape.unverifiedBaseline.Remove(pair.Key);
                }
                foreach (var column in entry.Encoded)
                {
                    shape.encodedBaselineStrings.Add(column);
                }
                // Invalid columns lose their override and are marked unverified in the baseline.
                foreach (var column in entry.Invalid)
                {
                    shape.overrides.Remove(column);
                    shape.unverifiedBaseline.Add(column);
                }
                shape.Revision++;
                registry.Remove(entry.Row);
            }
        };
    }

    /// <summary>
    /// Merges every registered row into the destination item's set and removes the source entry.
    /// Does nothing for the same item or when the source has no registry.
    /// </summary>
    internal static void TransferRegistry(
        SQLItem source, SQLItem destination)
    {
        if (ReferenceEquals(source, destination)
            || !Registries.TryGetValue(source, out var rows)) return;
        var set = Registries.GetOrCreateValue(destination);
        foreach (var row in rows) set.Add(row);
        Registries.Remove(source);
    }

    /// <summary>
    /// Checks in this order: a constant gives Constant, null text gives Null, and a String prior
    /// keeps String. Text that parses as the prior's kind keeps that kind, and MG_string or MG_bool
    /// columns force String or Bool. Otherwise the parsed kind is used, else an invalid state with
    /// the prior kind. Example: a String prior with text 42 stays String because the third check
    /// comes before parsing.
    /// </summary>
    private static MongoCellState ResolveLegacy(
        MongoValueKind prior,
        string text,
        string constant,
        DataType columnType)
    {
        if (constant != null)
        {
            return new MongoCellState(
                MongoValueKind.Constant,
                text,
                constant,
                MongoEditSource.LegacyTextEdit,
                true,
                false,
                false);
        }
        if (text == null)
        {
            return new MongoCellState(
                MongoValueKind.Null,
                null,
                null,
                MongoEditSource.LegacyTextEdit,
                true,
                false,
                false);
        }
        if (prior == MongoValueKind.String)
        {
            return new MongoCellState(
                prior,
                text,
                null,
                MongoEditSource.LegacyTextEdit,
                true,
                false,
                false);
        }
        // The cast relies on the two enums sharing numeric values.
        if (TPJson.TryGetKind(text, out var kind) && kind == (TPJsonFieldType)prior)
        {
            return new MongoCellState(
                prior,
                text,
                null,
                MongoEditSource.LegacyTextEdit,
                true,
                false,
                false);
        }
        if (columnType == DataType.MG_string)
        {
            return new MongoCellState(
                MongoValueKind.String,
                text,
                null,
                MongoEditSource.LegacyTextEdit,
                true,
                false,
                false);
        }
        if (columnType == DataType.MG_bool)
        {
            return new MongoCellState(
                MongoValueKind.Bool,
                text,
                null,
                MongoEditSource.LegacyTextEdit,
                true,
                false,
                false);
        }
        if (TPJson.TryGetKind(text, out kind))
        {
            return new MongoCellState(
                (MongoValueKind)kind,
                text,
                null,
                MongoEditSource.LegacyTextEdit,
                true,
                kind == TPJsonFieldType.String,
                false);
        }
        return new MongoCellState(
            prior,
            text,
            null,
            MongoEditSource.LegacyTextEdit,
            false,
            false,
            false);
    }

    /// <summary>
    /// A valid Bool whose text starts with t or T serializes as "true"; anything else, including
    /// null text, serializes as "false". For example "True" gives true and "yes" gives false. Other
    /// kinds, or invalid states, use state.Json.
    /// </summary>
    internal static string Serialize(MongoCellState state)
    {
        if (state.Kind != MongoValueKind.Bool || !state.IsValid)
        {
            return state.Json;
        }
        return state.Text?.StartsWith(
            "t",
            StringComparison.OrdinalIgnoreCase) == true
                ? "true"
                : "false";
    }
}
