using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// One database object (table, view, materialized view, function, procedure, sequence, ...)
    /// as the sidebar and the editors see it: its identity, the edits pending on it and the rows
    /// (columns, indices, triggers, checks, data) waiting to be inserted or updated, plus what
    /// was cached from the server about it.
    /// </summary>
    public class SQLItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The sidebar lists at most this many columns under an item until "show all" is chosen.
        /// </summary>
        private const int SidebarColumnLimit = 50;

        /// <summary>
        /// oid is the server's identifier of the object ("" or "0" when the driver has none).
        /// </summary>
        public SQLItem(string oid, string schema, string name, string type, DatabaseInterface database)
        {
            Oid = oid;
            Schema = schema;
            Name = name;
            Type = type;
            Database = database;
        }

        #region Identity

        public string Oid { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        /// <summary>"table", "view", "materializedview", "function", "procedure", "sequence", ...</summary>
        public string Type { get; set; }
        public DatabaseInterface Database { get; set; }
        public string Comment { get; set; }
        public string Engine { get; set; }
        public string Owner { get; set; }
        /// <summary>The argument list of a function or procedure, without parentheses.</summary>
        public string Args { get; set; }
        public string Charset { get; set; }
        public string Collation { get; set; }
        public string PrimaryConstraint { get; set; }
        public List<string> Primary { get; set; } = new List<string>();
        public string CreationStatement { get; set; }

        public long DataSize { get; set; }
        public long IndexSize { get; set; }
        public long TotalItemSize { get; set; }
        /// <summary>The number of entries of a key-value item (a Redis set or hash, for instance).</summary>
        public long TotalSize { get; set; }
        public int EstimatedRowsCount { get; set; }

        // Sequence values.
        public int Start { get; set; }
        public int Min { get; set; }
        public long Max { get; set; }
        public int Increment { get; set; }
        public int Cache { get; set; }
        public int Current { get; set; }

        /// <summary>
        /// Two items are the same object when their oid, schema, name and type match.
        /// </summary>
        public bool Compare(SQLItem other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return Oid == other.Oid && Schema == other.Schema && Name == other.Name && Type == other.Type;
        }

        /// <summary>
        /// The keyword used in DDL for this item's type: TABLE, VIEW, MATERIALIZED VIEW, ...
        /// </summary>
        public string GetTypeString()
        {
            switch (Type)
            {
                case "materializedview":
                    return "MATERIALIZED VIEW";
                case null:
                    return "";
                default:
                    return Type.ToUpperInvariant();
            }
        }

        #endregion

        #region Pending edits

        public bool WillInsert { get; set; }
        public bool WillDelete { get; set; }
        public bool WillTruncate { get; set; }
        public bool WillCascade { get; set; }
        public bool WillRestartIdentity { get; set; }
        public bool WillIgnoreForeignKey { get; set; }
        public bool WillCloneWithData { get; set; }
        public string WillCloneWithName { get; set; }
        private bool willClone;
        /// <summary>Whether a clone of the item (MakeClone) waits to be made.</summary>
        public bool WillClone => willClone;

        public string EditedName { get; set; }
        public string LastName => EditedName ?? Name;
        public string EditedComment { get; set; }
        public string LastComment => EditedComment ?? Comment;
        public List<string> EditedPrimary { get; set; }
        public List<string> LastPrimary => EditedPrimary ?? Primary;
        public string EditedCreationStatement { get; set; }
        public string LastCreationStatement => EditedCreationStatement ?? CreationStatement;

        public int? EditedStart { get; set; }
        public int? EditedMin { get; set; }
        public long? EditedMax { get; set; }
        public int? EditedIncrement { get; set; }
        public int? EditedCurrent { get; set; }

        // An edit back to the stored value is no edit at all.
        public void UpdateName(string name) => EditedName = name == Name ? null : name;
        public void UpdateComment(string comment) => EditedComment = comment == (Comment ?? "") ? null : comment;
        public void UpdateCreationStatement(string statement) => EditedCreationStatement = statement == CreationStatement ? null : statement;
        /// <summary>The key is back to the stored one.</summary>
        public void UpdatePrimary() => EditedPrimary = null;
        public void UpdatePrimary(List<string> primary) => EditedPrimary = primary == null || primary.SequenceEqual(Primary ?? new List<string>()) ? null : primary;
        public void UpdateStart(int? value) => EditedStart = value == Start ? null : value;
        public void UpdateMin(int? value) => EditedMin = value == Min ? null : value;
        public void UpdateMax(long? value) => EditedMax = value == Max ? null : value;
        public void UpdateIncrement(int? value) => EditedIncrement = value == Increment ? null : value;
        public void UpdateCurrent(int? value) => EditedCurrent = value == Current ? null : value;

        /// <summary>
        /// Marks (make) or unmarks the item to be cloned; the name and the data choice are kept
        /// either way, so an undone clone can be redone.
        /// </summary>
        public void MakeClone(bool make, bool withData, string name)
        {
            willClone = make;
            WillCloneWithData = withData;
            WillCloneWithName = name;
        }

        /// <summary>After a rename was saved the edited name becomes the name.</summary>
        public void AcceptCommittedRename()
        {
            if (EditedName == null) return;
            Name = EditedName;
            EditedName = null;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(LastName));
        }

        /// <summary>
        /// Whether anything is pending on the item besides inserting or deleting it.
        /// </summary>
        public bool IsModified()
        {
            return EditedName != null && EditedName != Name
                || EditedComment != null && EditedComment != (Comment ?? "")
                || EditedPrimary != null && !EditedPrimary.SequenceEqual(Primary ?? new List<string>())
                || EditedCreationStatement != null && EditedCreationStatement != CreationStatement
                || EditedStart != null && EditedStart != Start
                || EditedMin != null && EditedMin != Min
                || EditedMax != null && EditedMax != Max
                || EditedIncrement != null && EditedIncrement != Increment
                || EditedCurrent != null && EditedCurrent != Current
                || WillTruncate || willClone
                || PendingLists().Any(list => list.Count > 0)
                || ForeignKeys.Any(key => key.WillInsert || key.WillDelete || key.EditedForeignKey != null);
        }

        /// <summary>
        /// Drops every pending edit of the item and of its rows, so the stored values show again.
        /// </summary>
        public void DiscardChanges()
        {
            EditedName = null;
            EditedComment = null;
            EditedPrimary = null;
            EditedCreationStatement = null;
            EditedStart = null;
            EditedMin = null;
            EditedMax = null;
            EditedIncrement = null;
            EditedCurrent = null;
            WillTruncate = false;
            willClone = false;
            foreach (var row in WillUpdateColumns.Concat(WillUpdateIndices).Concat(WillUpdateTriggers)
                         .Concat(WillUpdateChecks).Concat(WillUpdateRows).ToList())
            {
                row.WillDelete = false;
                row.AfterColumn = null;
                row.DiscardChanges();
            }
            foreach (var list in PendingLists())
            {
                list.Clear();
            }
            ColumnDisplayOrderOverride = null;
            detachedRows.Clear();
        }

        #endregion

        #region Rows waiting to be saved

        public List<RowInterface> WillInsertColumns { get; set; } = new List<RowInterface>();
        public List<RowInterface> WillUpdateColumns { get; set; } = new List<RowInterface>();
        public List<RowInterface> WillInsertIndices { get; set; } = new List<RowInterface>();
        public List<RowInterface> WillUpdateIndices { get; set; } = new List<RowInterface>();
        public List<RowInterface> WillInsertTriggers { get; set; } = new List<RowInterface>();
        public List<RowInterface> WillUpdateTriggers { get; set; } = new List<RowInterface>();
        public List<RowInterface> WillInsertChecks { get; set; } = new List<RowInterface>();
        public List<RowInterface> WillUpdateChecks { get; set; } = new List<RowInterface>();
        public List<RowInterface> WillInsertRows { get; set; } = new List<RowInterface>();
        public List<RowInterface> WillUpdateRows { get; set; } = new List<RowInterface>();

        /// <summary>
        /// Pending compact rows copied out of their result page when the grid let go of the page;
        /// the key is the row the grid (and the undo history) knows.
        /// </summary>
        private readonly Dictionary<RowInterface, RowInterface> detachedRows = new Dictionary<RowInterface, RowInterface>();

        private IEnumerable<List<RowInterface>> PendingLists()
        {
            yield return WillInsertColumns;
            yield return WillUpdateColumns;
            yield return WillInsertIndices;
            yield return WillUpdateIndices;
            yield return WillInsertTriggers;
            yield return WillUpdateTriggers;
            yield return WillInsertChecks;
            yield return WillUpdateChecks;
            yield return WillInsertRows;
            yield return WillUpdateRows;
        }

        private List<RowInterface> InsertList(RowType type)
        {
            switch (type)
            {
                case RowType.Structure: return WillInsertColumns;
                case RowType.Index: return WillInsertIndices;
                case RowType.Trigger: return WillInsertTriggers;
                case RowType.Check: return WillInsertChecks;
                default: return WillInsertRows;
            }
        }

        private List<RowInterface> UpdateList(RowType type)
        {
            switch (type)
            {
                case RowType.Structure: return WillUpdateColumns;
                case RowType.Index: return WillUpdateIndices;
                case RowType.Trigger: return WillUpdateTriggers;
                case RowType.Check: return WillUpdateChecks;
                default: return WillUpdateRows;
            }
        }

        /// <summary>
        /// A new row of the given kind with one field per column, filled from values in column
        /// order (missing values stay unset). Unless includePrimary, primary-key columns are left
        /// unset so the server gives the new row its own key. The row is queued for insertion.
        /// </summary>
        public RowInterface AddEmptyRow(RowType type, List<ColumnInterface> columns, List<string> values, bool includePrimary)
        {
            var fields = new Dictionary<int, FieldDataInterface>();
            var columnMap = new Dictionary<int, ColumnInterface>();
            foreach (var column in columns)
            {
                columnMap[column.Index] = column;
                fields[column.Index] = new FieldData();
            }
            var row = new RowData(fields, columnMap) { WillInsert = true };
            for (int i = 0; i < columns.Count && values != null && i < values.Count; i++)
            {
                var column = columns[i];
                if (!includePrimary && type == RowType.Data && Primary.Contains(column.Org_Name))
                {
                    continue;
                }
                if (values[i] != null)
                {
                    row.Update(values[i], column.Index);
                }
            }
            InsertList(type).Add(row);
            return row;
        }

        /// <summary>Queues a row for insertion, once.</summary>
        public void AddInsertRows(RowType type, RowInterface row)
        {
            var list = InsertList(type);
            if (!list.Contains(row))
            {
                list.Add(row);
            }
        }

        /// <summary>Puts a row back in the insert queue at the place it had (undo of a removal).</summary>
        public void AddInsertRow(RowType type, RowInterface row, int index)
        {
            var list = InsertList(type);
            if (list.Contains(row)) return;
            if (index < 0 || index > list.Count)
            {
                list.Add(row);
            }
            else
            {
                list.Insert(index, row);
            }
        }

        public void RemoveInsertRow(RowType type, RowInterface row)
        {
            InsertList(type).Remove(row);
            detachedRows.Remove(row);
        }

        /// <summary>
        /// Keeps the update queue in step with the row: a row that is to be deleted, is edited or
        /// (a column) is to be moved is queued once; a row with nothing pending leaves the queue.
        /// A row waiting to be inserted stays in the insert queue. A reloaded data row of a record
        /// whose edits are queued (RowUpdateService's restore plan) takes the queued row's edits
        /// and its place in the queue; the undo history finds it for the queued row.
        /// </summary>
        public void AddUpdateRow(RowType type, RowInterface row)
        {
            if (row.WillInsert)
            {
                AddInsertRows(type, row);
                return;
            }
            var list = UpdateList(type);
            bool pending = row.WillDelete || row.IsModified() || type == RowType.Structure && row.AfterColumn != null;
            if (pending)
            {
                if (!list.Contains(row)) list.Add(row);
            }
            else if (type == RowType.Data && !list.Contains(row) && QueuedRowOf(list, row) is { } queued)
            {
                MongoDocumentShape.Merge(this, row, queued);
                list[list.IndexOf(queued)] = row;
                foreach (var key in detachedRows.Where(pair => ReferenceEquals(pair.Value, queued)).Select(pair => pair.Key).ToList())
                {
                    detachedRows[key] = row;
                }
                detachedRows[queued] = row;
            }
            else
            {
                list.Remove(row);
                detachedRows.Remove(row);
            }
        }

        /// <summary>The queued row of the same record: the same document id, else the same layout and key values.</summary>
        private RowInterface QueuedRowOf(List<RowInterface> list, RowInterface row)
        {
            var id = MongoDocumentShape.IdentityKey(row);
            if (id != null)
            {
                return list.FirstOrDefault(queued => MongoDocumentShape.IdentityKey(queued) == id);
            }
            var keys = GetPrimaryKeys(row).Select(column => column.Index).Distinct().ToList();
            return keys.Count == 0 ? null : list.FirstOrDefault(queued => SameRowLayout(queued, row) && MongoDocumentShape.SameIdentity(queued, row, keys));
        }

        public void AddUpdateRows(List<RowInterface> rows, RowType type)
        {
            foreach (var row in rows)
            {
                AddUpdateRow(type, row);
            }
        }

        /// <summary>
        /// The row the item holds for a row of the undo history: its detached copy when the grid's
        /// page was released, otherwise the row itself.
        /// </summary>
        public RowInterface RowForUndo(RowInterface row, RowType type)
        {
            return row != null && detachedRows.TryGetValue(row, out var copy) ? copy : row;
        }

        public Dictionary<RowInterface, RowInterface> RowsForUndo(IEnumerable<RowInterface> rows, RowType type)
        {
            var result = new Dictionary<RowInterface, RowInterface>();
            foreach (var row in rows)
            {
                if (row != null && !result.ContainsKey(row))
                {
                    result[row] = RowForUndo(row, type);
                }
            }
            return result;
        }

        /// <summary>
        /// Pending rows that live in a shared compact result page are copied into pages of their
        /// own, so the grid's result can be freed while the edits wait to be saved.
        /// </summary>
        public void DetachCompactPendingRows()
        {
            foreach (var list in PendingLists())
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] is CompactRowData compact)
                    {
                        var copy = compact.DetachedCopy();
                        if (ReferenceEquals(copy, compact)) continue;
                        foreach (var key in detachedRows.Where(pair => ReferenceEquals(pair.Value, compact)).Select(pair => pair.Key).ToList())
                        {
                            detachedRows[key] = copy;
                        }
                        if (!detachedRows.ContainsKey(compact)) detachedRows[compact] = copy;
                        list[i] = copy;
                    }
                }
            }
        }

        /// <summary>Whether two rows have the same columns at the same indexes.</summary>
        public bool SameRowLayout(RowInterface lhs, RowInterface rhs)
        {
            if (lhs == null || rhs == null) return false;
            var left = lhs.AllColumns.OrderBy(column => column.Index).ToList();
            var right = rhs.AllColumns.OrderBy(column => column.Index).ToList();
            if (left.Count != right.Count) return false;
            for (int i = 0; i < left.Count; i++)
            {
                if (left[i].Index != right[i].Index || left[i].Name != right[i].Name) return false;
            }
            return true;
        }

        #endregion

        #region Row identity

        /// <summary>
        /// The row's columns of the saved primary key, or all its columns when the item has no
        /// key.
        /// </summary>
        public List<ColumnInterface> GetPrimaryKeys(RowInterface row)
        {
            return row.Primary(Primary ?? new List<string>());
        }

        /// <summary>
        /// The columns that find the row again (Item1) and whether they single it out (Item2):
        /// the primary key, else a unique index whose columns are all in the row, else every
        /// column of the row, which may match duplicates.
        /// </summary>
        public (List<ColumnInterface>, bool) GetRowIdentity(RowInterface row)
        {
            var columns = row.AllColumns;
            if (Primary != null && Primary.Count > 0)
            {
                var keys = columns.FindAll(column => Primary.Contains(column.Org_Name));
                if (keys.Count == Primary.Count)
                {
                    return (keys, true);
                }
            }
            foreach (var index in CachedUniqueIndexColumns ?? new List<List<string>>())
            {
                if (index.Count == 0) continue;
                var keys = columns.FindAll(column => index.Contains(column.Org_Name));
                if (keys.Count == index.Count)
                {
                    return (keys, true);
                }
            }
            var all = columns.FindAll(column => CachedVirtualColumns == null || !CachedVirtualColumns.Contains(column.Org_Name));
            return (all.Count > 0 ? all : columns, false);
        }

        /// <summary>A row that no key singles out is addressed by the driver's row identifier.</summary>
        public bool UsesRowIdent(RowInterface row)
        {
            return RowIdentRows.Contains(row) || !GetRowIdentity(row).Item2;
        }

        /// <summary>Rows the user chose to save again by the driver's row identifier.</summary>
        private readonly HashSet<RowInterface> RowIdentRows = new HashSet<RowInterface>();

        public void SetUsesRowIdent(RowInterface row)
        {
            RowIdentRows.Add(row);
        }

        /// <summary>
        /// Whether a result column is one of this item's columns; with no structure cached every
        /// column counts.
        /// </summary>
        public bool ContainColumn(ColumnInterface column)
        {
            if (CachedStructure == null || CachedStructure.Count == 0) return true;
            var name = string.IsNullOrEmpty(column.Org_Name) ? column.Name : column.Org_Name;
            return CachedStructure.Any(row => (row.Raw("column_name") ?? row.Raw("name")) == name);
        }

        #endregion

        #region Cached metadata

        public bool MetaLoaded { get; set; }
        public List<RowInterface> CachedStructure { get; set; } = new List<RowInterface>();
        public QueryResultInterface CachedStructureResult { get; set; }
        public List<List<string>> CachedUniqueIndexColumns { get; set; } = new List<List<string>>();
        public List<string> CachedVirtualColumns { get; set; } = new List<string>();
        /// <summary>Column name to the name of the CHECK constraint on it.</summary>
        public Dictionary<string, string> CachedCheckConstraints { get; set; } = new Dictionary<string, string>();
        public List<RowInterface> CachedTriggers { get; set; }
        public List<ColumnInterface> CachedField { get; set; }
        public List<SQLForeignKey> ForeignKeys { get; set; } = new List<SQLForeignKey>();
        public List<DatabaseType> DefinedTypes { get; set; } = new List<DatabaseType>();
        /// <summary>Set by the editor to start a new foreign key on a row's column.</summary>
        public Action<RowInterface, bool> AddForeignKeys { get; set; }

        /// <summary>
        /// A new table starts with one column, "id", of the driver's default type, as its primary
        /// key. Its row carries the structure columns the drivers' create statements read (and
        /// the check, where the driver has checks), so the rows added after it carry them too.
        /// </summary>
        public void CreateTableStructure()
        {
            var row = AddEmptyRow(RowType.Structure, new List<ColumnInterface>(), new List<string>(), false);
            var names = new List<string> { "column_name", "data_type", "is_nullable", "column_default" };
            if (SQLCheck.Support(Database) != SQLCheckSupport.Unsupported) names.Add("check");
            for (int i = 0; i < names.Count; i++)
            {
                row.Add(names[i], i, 25, DataType.PG_text);
            }
            row.Update("id", 0);
            row.Update(Database?.DefaultDataType() ?? "", 1);
            UpdatePrimary(new List<string> { "id" });
        }

        #endregion

        #region Column positions

        /// <summary>
        /// The existing columns in the order the user arranged them; null when they keep the
        /// server's order.
        /// </summary>
        public List<RowInterface> ColumnDisplayOrderOverride { get; set; }

        private static int? OrdinalOf(RowInterface row)
        {
            return int.TryParse(row.LastRaw("ordinal_position"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
        }

        private static void SetOrdinal(RowInterface row, int rank)
        {
            var column = row.AllColumns.FirstOrDefault(c => c.Name == "ordinal_position");
            if (column != null)
            {
                row.Update(rank.ToString(CultureInfo.InvariantCulture), column.Index);
            }
        }

        /// <summary>
        /// The existing (cached) columns in display order: the arranged order when there is one,
        /// otherwise by ordinal position.
        /// </summary>
        public List<RowInterface> GetStructureRowsInLogicalOrder()
        {
            var rows = CachedStructure ?? new List<RowInterface>();
            if (ColumnDisplayOrderOverride != null)
            {
                var ordered = ColumnDisplayOrderOverride.Where(row => rows.Contains(row)).ToList();
                ordered.AddRange(rows.Where(row => !ordered.Contains(row)));
                return ordered;
            }
            if (rows.All(row => OrdinalOf(row) != null))
            {
                return rows.OrderBy(row => OrdinalOf(row)).ToList();
            }
            return rows.ToList();
        }

        /// <summary>
        /// Moves an existing column to the 1-based display rank: it is placed after the column
        /// before that rank (AfterColumn, "" for first) and takes the rank as its ordinal position.
        /// With refreshExistingPositions the other columns are renumbered too. Returns the rows
        /// whose position changed.
        /// </summary>
        public List<RowInterface> ApplyStructureColumnDisplayRank(RowInterface row, int rank, bool refreshExistingPositions = false)
        {
            var order = GetStructureRowsInLogicalOrder();
            order.Remove(row);
            int index = Math.Max(0, Math.Min(rank - 1, order.Count));
            order.Insert(index, row);
            ColumnDisplayOrderOverride = order;
            row.AfterColumn = index == 0 ? "" : order[index - 1].LastRaw("column_name");
            var changed = new List<RowInterface>();
            if (OrdinalOf(row) != rank)
            {
                SetOrdinal(row, rank);
            }
            changed.Add(row);
            if (refreshExistingPositions)
            {
                for (int i = 0; i < order.Count; i++)
                {
                    if (ReferenceEquals(order[i], row)) continue;
                    if (OrdinalOf(order[i]) != i + 1)
                    {
                        SetOrdinal(order[i], i + 1);
                        changed.Add(order[i]);
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Places a column that is waiting to be inserted at the 1-based rank among the existing
        /// columns.
        /// </summary>
        public void ApplyInsertedStructureColumnRank(RowInterface row, int rank)
        {
            var order = GetStructureRowsInLogicalOrder().Where(r => !r.WillDelete).ToList();
            int index = Math.Max(0, Math.Min(rank - 1, order.Count));
            row.AfterColumn = index == 0 ? "" : order[index - 1].LastRaw("column_name");
            SetOrdinal(row, rank);
        }

        /// <summary>Whether an existing column has been moved and not saved yet.</summary>
        public bool HasPendingExistingStructureColumnPositions()
        {
            return (CachedStructure ?? new List<RowInterface>()).Any(row => !row.WillInsert &&
                (row.AfterColumn != null || row.IsModified("ordinal_position")));
        }

        /// <summary>
        /// The column a moved column goes after, by the name it will have: a column that is to be
        /// deleted gives way to the one before it ("" when none is left, i.e. first).
        /// </summary>
        public string ResolveStructurePositionAfterColumn(string afterColumn)
        {
            if (string.IsNullOrEmpty(afterColumn)) return afterColumn;
            var order = GetStructureRowsInLogicalOrder().Concat(WillInsertColumns).ToList();
            int index = order.FindIndex(row => row.LastRaw("column_name") == afterColumn);
            if (index < 0) index = order.FindIndex(row => row.Raw("column_name") == afterColumn);
            if (index < 0) return afterColumn;
            for (; index >= 0; index--)
            {
                if (!order[index].WillDelete)
                {
                    return order[index].LastRaw("column_name");
                }
            }
            return "";
        }

        /// <summary>
        /// Where a new column goes: after the resolved column, "" for first, null for the end.
        /// </summary>
        public string ResolveInsertedStructurePositionAfterColumn(RowInterface row)
        {
            return row.AfterColumn == null ? null : ResolveStructurePositionAfterColumn(row.AfterColumn);
        }

        #endregion

        #region Sidebar

        public double Score { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsGroup { get; set; }
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
        private bool isColumnExpanded;
        public bool IsColumnExpanded
        {
            get => isColumnExpanded;
            set { isColumnExpanded = value; OnPropertyChanged(nameof(IsColumnExpanded)); }
        }
        public bool ColumnsLoaded { get; set; }
        public bool IsColumnLoaded { get; set; }
        public bool IsFetchingColumnSidebar { get; set; }
        public bool IsFetchingColumnCompletion { get; set; }
        public bool IsShowingAllColumns { get; set; }
        public double FontSize => AppDelegate.AppSetting.GetLeftSideBarFontSize();

        /// <summary>The column entries shown under the item in the sidebar.</summary>
        public ObservableCollection<object> Columns { get; } = new ObservableCollection<object>();

        /// <summary>Pinned items are kept in the connection's favorites as database.schema.name.</summary>
        public bool IsPinned(string database, Dictionary<string, object> favorites)
        {
            return favorites != null && favorites.ContainsKey(database + "." + Schema + "." + Name);
        }

        /// <summary>
        /// Refills the sidebar columns from the cached structure and the new columns, up to the
        /// limit unless all are to be shown.
        /// </summary>
        public void RebuildColumns()
        {
            var rows = GetStructureRowsInLogicalOrder().Concat(WillInsertColumns).ToList();
            Columns.Clear();
            int count = IsShowingAllColumns ? rows.Count : Math.Min(rows.Count, SidebarColumnLimit);
            for (int i = 0; i < count; i++)
            {
                Columns.Add(new SQLItemColumn(this, rows[i], LastPrimary));
            }
            if (count < rows.Count)
            {
                Columns.Add(new SQLItemColumnShowAll(this, rows.Count));
            }
            NotifyColumnsChanged();
        }

        public void NotifyColumnsChanged()
        {
            foreach (var column in Columns.OfType<SQLItemColumn>())
            {
                column.NotifyChanged();
            }
            OnPropertyChanged(nameof(Columns));
        }

        #endregion
    }
}
