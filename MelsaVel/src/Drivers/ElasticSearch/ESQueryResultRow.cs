using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Nodes;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.ElasticSearch;

/// <summary>
/// Result row conforming to ES document rules
/// </summary>
public sealed class ESQueryResultRow: RowInterface {
	private readonly RowData _row;
	private readonly Dictionary<string, JsonNode?> _originalValues;
	private readonly long? loadedSequenceNumber;
	private readonly long? loadedPrimaryTerm;
	private (long? seq, long? term)? pendingConcurrency;
	internal string DocumentID { get; }
	internal string DocumentIndex { get; }
	internal string? Routing { get; }
	/// <summary>
	/// A pin taken over by Merge wins over the loaded value. Because the pin is stored as a pair, a
	/// merged null still overrides a loaded number instead of falling back to it.
	/// </summary>
	internal long? SequenceNumber => pendingConcurrency.HasValue ? pendingConcurrency.Value.seq : loadedSequenceNumber;
	internal long? PrimaryTerm => pendingConcurrency.HasValue ? pendingConcurrency.Value.term : loadedPrimaryTerm;
	internal string InsertDocumentID { get; }
	internal IReadOnlyDictionary<string, JsonNode?> OriginalValues => _originalValues;
	/// <summary>
	/// Used to preload the the original values of a loaded row for change tracking
	/// </summary>
	/// <param name="documentID">Loaded document ID</param>
	/// <param name="documentIndex">Loaded document's index</param>
	/// <param name="sequenceNumber">Pinned for optimistic concurrency conflict detection</param>
	/// <param name="primaryTerm">Pinned for optimistic concurrency conflict detection</param>
	internal ESQueryResultRow(IReadOnlyList<ColumnInterface> columns, IReadOnlyDictionary<string, JsonNode?> values, string? documentID = null, string? documentIndex = null, string? routing = null, long? sequenceNumber = null, long? primaryTerm = null, string? insertDocumentID = null) {
		var fields = new Dictionary<int, FieldDataInterface>();
		var cols = new Dictionary<int, ColumnInterface>();
		// Ordinal comparison makes column names that differ only in case separate entries.
		_originalValues = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
		foreach (var column in columns) {
			values.TryGetValue(column.Name, out var value);
			// Clones the node so the snapshot stays independent of the source document and of
			// later edits. A column missing from the values is stored as a null entry, so it still
			// counts as a known column.
			_originalValues[column.Name] = value?.DeepClone();
			// Fields and columns are keyed by the column's Index, not its list position, so two
			// columns sharing an Index overwrite each other and only the later one is kept.
			cols[column.Index] = column;
			fields[column.Index] = new FieldData {
				Data = ESQueryResult.DisplayValue(value),
			};
		}
		_row = new RowData(fields, cols);
		// The null-forgiving operator lets a row be built without an identity, for example an
		// inserted row, in which case these properties hold null despite their types.
		DocumentID = documentID!;
		DocumentIndex = documentIndex!;
		Routing = routing;
		loadedSequenceNumber = sequenceNumber;
		loadedPrimaryTerm = primaryTerm;
		// Without an insert ID, each construction gets a fresh GUID. Rebind passes the current one
		// through so the row keeps its identity.
		InsertDocumentID = insertDocumentID ?? Guid.NewGuid().ToString();
	}
	/// <summary>
	/// Positional variant for rows kept as a JsonArray. The row starts pristine.
	/// </summary>
	internal ESQueryResultRow(IReadOnlyList<ColumnInterface> columns, JsonArray values) {
		var fields = new Dictionary<int, FieldDataInterface>();
		var cols = new Dictionary<int, ColumnInterface>();
		_originalValues = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
		for (var i = 0; i < columns.Count; i++) {
			var column = columns[i];
			// A shorter array leaves the trailing columns null instead of throwing, and extra
			// array entries are ignored.
			var value = i < values.Count ? values[i] : null;
			_originalValues[column.Name] = value?.DeepClone();
			cols[column.Index] = column;
			fields[column.Index] = new FieldData {
				Data = ESQueryResult.DisplayValue(value),
			};
		}
		_row = new RowData(fields, cols);
		InsertDocumentID = Guid.NewGuid().ToString();
	}
	/// <summary>
	/// The loaded (as-stored) value for a column, before any edits. Used for
	/// value-aware change detection. Null when the column is unknown.
	/// </summary>
	internal JsonNode? OriginalValue(string name) {
		// Hands out a clone so callers cannot change the snapshot that change detection compares
		// against.
		return _originalValues.TryGetValue(name, out var value) ? value?.DeepClone() : null;
	}
	/// <summary>
	/// Like <see cref="OriginalValue(string)"/> but returns a shared reference without
	/// cloning. Use only when the caller promises not to mutate or retain the node.
	/// </summary>
	internal JsonNode? PeekOriginalValue(string name) {
		return _originalValues.TryGetValue(name, out var value) ? value : null;
	}
	/// <summary>
	/// Returns a copy of this ES row bound to a different set of columns, built from
	/// this row's as-stored snapshot, with the same document identity and pending
	/// concurrency pins but no pending edits. Columns without a loaded value start as null.
	/// </summary>
	internal ESQueryResultRow? Rebind(IReadOnlyList<ColumnInterface> columns) {
		return new ESQueryResultRow(
			columns,
			_originalValues,
			DocumentID, DocumentIndex, Routing, loadedSequenceNumber, loadedPrimaryTerm, InsertDocumentID
		) { pendingConcurrency = this.pendingConcurrency };
	}
	#region RowInterface forwarding
	public bool WillInsert { get => _row.WillInsert; set => _row.WillInsert = value; }
	public bool WillDelete { get => _row.WillDelete; set => _row.WillDelete = value; }
	public string? AfterColumn { get => _row.AfterColumn; set => _row.AfterColumn = value; }
	public List<ColumnInterface> AllColumns => _row.AllColumns;
	public string raw(string name) => _row.raw(name);
	public string? Raw(string name) => _row.Raw(name);
	public string? Raw(int index) => _row.Raw(index);
	public string? LastRaw(int index) => _row.LastRaw(index);
	public string? LastRaw(string name) => _row.LastRaw(name);
	public bool IsHex(int index) => _row.IsHex(index);
	public bool? EditedIsHex(int index) => _row.EditedIsHex(index);
	public string Constant(int index) => _row.Constant(index);
	public string Constant(string name) => _row.Constant(name);
	public string EditedRaw(int index) => _row.EditedRaw(index);
	public string EditedRaw(string name) => _row.EditedRaw(name);
	public void Add(string name, int index, int id, DataType type) => _row.Add(name, index, id, type);
	public void Set(string? value, string name) => _row.Set(value!, name);
	public void Set(string? value, int index) => _row.Set(value!, index);
	public void update(string name, string value) => _row.update(name, value);
	public void Update(string name, string value) => _row.Update(name, value);
	public void Update(string? value, int index) => _row.Update(value!, index);
	public void UpdateHex(string hex, int index) => _row.UpdateHex(hex, index);
	public void setConstant(string name, string value) => _row.setConstant(name, value);
	public void UpdateConstant(string value, int index) => _row.UpdateConstant(value, index);
	public void UpdateConstant(string value, string name) => _row.UpdateConstant(value, name);
	public bool Compare(RowInterface row, List<int> keys) => _row.Compare(row, keys);
	public bool Compare(RowInterface row, List<string> keys) => _row.Compare(row, keys);
	public int Compare(RowInterface row, List<ColumnInterface> keys, List<bool> directions) => _row.Compare(row, keys, directions);
	/// <summary>
	/// Adopts the other row's concurrency pins only when it carries a delete or an edit, so a later
	/// write is checked against the version that row was loaded at rather than this row's. The pins
	/// are taken before the base merge, and they hold until DiscardChanges clears them.
	/// </summary>
	public int Merge(RowInterface row) {
		if (row is ESQueryResultRow esRow && (row.WillDelete || row.IsModified())) {
			pendingConcurrency = (esRow.SequenceNumber, esRow.PrimaryTerm);
		}
		return _row.Merge(row);
	}
	public bool IsModified(int index) => _row.IsModified(index);
	public bool IsModified(string name) => _row.IsModified(name);
	public bool IsModified() => _row.IsModified();
	public bool IsModifiedExcept(List<string> columns) => _row.IsModifiedExcept(columns);
	public void ApplyChanges() => _row.ApplyChanges();
	/// <summary>
	/// Clearing the pins makes the loaded sequence number and primary term apply again once the
	/// edits are gone.
	/// </summary>
	public void DiscardChanges() {
		_row.DiscardChanges();
		pendingConcurrency = null;
	}
	public List<ColumnInterface> Primary(List<string> primary) => _row.Primary(primary);
	public List<ColumnInterface> ColumnChanges(SQLItem item) => _row.ColumnChanges(item);
	public byte[]? Binary(ColumnInterface column) => _row.Binary(column);
	public byte[]? Binary(string name) => _row.Binary(name);
	public void SetFieldModified(bool value, int index) => _row.SetFieldModified(value, index);
	public void SetFieldModified(bool value, string name) => _row.SetFieldModified(value, name);
	#endregion
}
