/*
 * Applies batches of prepared Mongo cell edits. The generic entry points hand the whole batch to
 * the policy of the first edit's projection. The Mongo path validates every edit against one
 * shared MongoEditTargets and rejects conflicting values for the same document path. It then
 * resolves each document once and writes in a fixed order: undo entries, typed values, update-row
 * marks, change notifications, and finally each session accepts its edit.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Service;
using SQLBase = MelsaVel.Source.Drivers.SQL.Base;
using SQLInterface = MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

/// <summary>
/// Resolves renderer-owned columns through DocumentShape. Strings are not an identity model.
/// </summary>
internal static class MongoEditCoordinator
{
	internal static SQLInterface.ColumnInterface? ColumnFor(SQLInterface.RowInterface row, SQLInterface.ColumnInterface source) =>
		MongoDocumentShape.ResolveColumn(row, source);

	/// <summary>
	/// An empty batch counts as applicable; otherwise only the first edit's projection policy
	/// decides for every edit in the batch.
	/// </summary>
	internal static bool CanApply(IReadOnlyList<MongoPreparedEdit> edits) =>
		edits.Count == 0 || edits[0].Session.Projection.Policy.CanApply(edits);

	internal static bool ApplyPreparedBatch(DatabaseService database, IReadOnlyList<MongoPreparedEdit> edits) =>
		edits.Count == 0 || edits[0].Session.Projection.Policy.ApplyPreparedBatch(database, edits);

	internal static bool CanApplyMongo(IReadOnlyList<MongoPreparedEdit> edits) =>
		CanApply(edits, new MongoEditTargets(edits));

	private static bool CanApply(IReadOnlyList<MongoPreparedEdit> edits, MongoEditTargets targets)
	{
		// The key is query, document identity and field path. The original identity JSON is used
		// when present, otherwise the row object, so patches from different rows sharing one
		// identity meet on one key.
		var effective = new Dictionary<(SQLBase.SQLItem Query, object Identity, string Path), MongoCellState>();
		foreach (var edit in edits)
		{
			if (!edit.Session.Validate(edit, targets)) return false;
			var projection = edit.Session.Projection;
			foreach (var patch in edit.Patches)
			{
				var row = projection.Rows[patch.RowIndex];
				var key = (projection.Item, row.OriginalIdentity?.Json ?? (object)row.Row, patch.Name(projection));
				// Repeating the same displayed value for a key is allowed; only a differing value
				// makes the batch inapplicable.
				if (effective.TryGetValue(key, out var expected) && !MongoEditSession.SameDisplayedValue(expected, patch.Value)) return false;
				effective[key] = patch.Value;
			}
		}
		return true;
	}

	internal static bool ApplyMongoBatch(DatabaseService database, IReadOnlyList<MongoPreparedEdit> edits)
	{
		var targets = new MongoEditTargets(edits);
		if (!CanApply(edits, targets)) return false;
		var edited = new Dictionary<(SQLBase.SQLItem Query, SQLInterface.RowInterface Row, string Path), (SQLInterface.RowInterface BaselineRow, SQLInterface.ColumnInterface? Source, SQLInterface.ColumnInterface Column, MongoCellState Value)>();
		// Caches one resolved row per query and identity, so targets.Resolve runs once per
		// document.
		var resolved = new Dictionary<(SQLBase.SQLItem Query, object Identity), SQLInterface.RowInterface>();
		foreach (var edit in edits)
			foreach (var patch in edit.Patches)
			{
				var p = edit.Session.Projection;
				var prepared = p.Rows[patch.RowIndex];
				var identityKey = (p.Item, prepared.OriginalIdentity?.Json ?? (object)prepared.Row);
				if (!resolved.TryGetValue(identityKey, out var row))
				{
					row = targets.Resolve(p.Item, prepared);
					resolved.Add(identityKey, row);
				}
				var source = patch.ColumnIndex >= 0 ? p.Columns[patch.ColumnIndex] : null;
				// Returning here happens before any undo entry is recorded or any value is
				// written, so a rejected batch changes no document.
				if (!MongoDocumentShape.TryGet(row, out var document)) return false;
				// The baseline column falls back from the first projection column, to the row's
				// first column, to a placeholder of unknown Mongo type carrying the query's schema
				// and name.
				var baselineColumn = p.Columns.FirstOrDefault() ?? row.AllColumns.FirstOrDefault() ?? new SQLBase.ColumnData("", 0, 0, 0, 0, SQLBase.DataType.MG_unknown, "", "", p.Item.Schema, p.Item.Name);
				// A later patch to the same row and path overwrites an earlier one.
				edited[(p.Item, row, patch.Name(p))] = (prepared.Row, source, baselineColumn, patch.Value);
			}
		var mutationTargets = new Dictionary<(SQLBase.SQLItem Query, SQLInterface.RowInterface Row, int Column), (SQLInterface.ColumnInterface Column, MongoCellState Value)>();
		foreach (var target in edited)
		{
			// An existing source column, by index or by resolving in this row, gets its baseline
			// imported; otherwise the path is added as a new field modelled on the baseline
			// column.
			var column = target.Value.Source is not null && (target.Value.Source.Index >= 0 || MongoDocumentShape.ResolveColumn(target.Key.Row, target.Value.Source) is not null)
				? MongoDocumentShape.ImportColumnBaseline(target.Key.Row, target.Value.BaselineRow, target.Value.Source)
				: MongoDocumentShape.AddField(target.Key.Row, target.Key.Path, target.Value.Column);
			// Keyed by column index, so two paths that land on one column collapse and the later
			// value wins.
			mutationTargets[(target.Key.Query, target.Key.Row, column.Index)] = (column, target.Value.Value);
		}
		if (mutationTargets.Count > 0)
		{
			// Undo entries are recorded before any SetTyped call in the loop below.
			database.AddUndoStack(mutationTargets.Select(target => (target.Key.Query, SQLInterface.RowType.Data, target.Key.Row, target.Value.Column)).ToList(), Service.ActionType.Modified);
			foreach (var target in mutationTargets)
			{
				// TryGet already succeeded for every one of these rows in the first pass, which is
				// why document is not null-checked.
				MongoDocumentShape.TryGet(target.Key.Row, out var document);
				document!.SetTyped(target.Key.Row, target.Value.Column, target.Value.Value.Kind, target.Value.Value.Text, target.Value.Value.ExplicitNull);
			}
			// Update rows are marked once per query, with each row listed once.
			foreach (var rows in mutationTargets.Keys.GroupBy(key => key.Query)) rows.Key.AddUpdateRows(rows.Select(key => key.Row).Distinct().ToList(), SQLInterface.RowType.Data);
			foreach (var target in mutationTargets) database.NotifyMongoCellChanged(target.Key.Query, target.Key.Row, target.Value.Column);
		}
		// Sessions accept their edits even when no cell needed writing.
		foreach (var edit in edits) edit.Session.Accept(edit);
		return true;
	}
}
