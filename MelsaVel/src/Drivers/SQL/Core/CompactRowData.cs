/*
 * Presents one row of a column-oriented page as an editable record. Base values stay in a
 * CompactRowPage at this row's Offset, reached through the schema's slot for a column index, while
 * pending edits sit beside them in a per-slot Edits map. Columns outside the schema are kept as
 * FieldData in ExtraFields, with their definitions in ExtraColumns, and most accessors check those
 * before the page. Sparse columns become extra fields only when an edit or merge first touches
 * them, and retired indexes are hidden from column lists and name lookup. Edits pile up through
 * Update, UpdateHex, UpdateConstant or Merge until ApplyChanges writes them into the page or
 * DiscardChanges rolls them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Core
{
    internal sealed class CompactRowData : RowInterface
    {
        /// <summary>
        /// Shared storage for this row and the other rows of the same page; the row itself owns no
        /// base values for schema columns.
        /// </summary>
        private readonly CompactRowPage Page;
        /// <summary>
        /// Position of this row inside the page's column storage; it is passed with a slot to every
        /// page read and write.
        /// </summary>
        private readonly int Offset;
        /// <summary>
        /// Pending edits keyed by schema slot, not by column index; null until the first edit is
        /// created so that untouched rows carry no dictionary.
        /// </summary>
        private Dictionary<int, EditValue> Edits;
        /// <summary>
        /// Values for columns not in the page schema, keyed by column index; each FieldData holds
        /// both its base and edited state.
        /// </summary>
        private Dictionary<int, FieldData> ExtraFields;
        private Dictionary<int, ColumnInterface> ExtraColumns;
        /// <summary>
        /// Column indexes hidden from AllColumns and from name resolution, even when the schema
        /// still has a slot for them.
        /// </summary>
        private HashSet<int> RetiredMongoFields;
        /// <summary>
        /// Source of columns that are materialized into ExtraFields on first edit or merge; when
        /// null, no lazy materialization happens.
        /// </summary>
        internal SparseRowColumns SparseColumns { get; set; }

        /// <summary>
        /// Creates an empty extra field for the column, replacing any existing entry, and unhides
        /// the index if it had been retired.
        /// </summary>
        internal void AddMongoRestoredField(ColumnInterface column)
        {
            RetiredMongoFields?.Remove(column.Index);
            ExtraFields ??= new Dictionary<int, FieldData>();
            ExtraColumns ??= new Dictionary<int, ColumnInterface>();
            ExtraFields[column.Index] = new FieldData();
            ExtraColumns[column.Index] = column;
        }

        /// <summary>
        /// Acts only when sparse columns are set and the index is negative; otherwise the call
        /// returns without change.
        /// </summary>
        internal void RemoveMongoRestoredField(int index)
        {
            if (SparseColumns == null || index >= 0)
            {
                return;
            }

            ExtraFields?.Remove(index);
            ExtraColumns?.Remove(index);
            // When the schema also has a slot for this index, its pending edit is dropped and the
            // index is retired so the schema column stops appearing in AllColumns and name
            // lookups.
            if (Page.Schema.TryGetSlot(index, out int slot))
            {
                Edits?.Remove(slot);
                RetiredMongoFields ??= new HashSet<int>();
                RetiredMongoFields.Add(index);
            }
        }

        /// <summary>
        /// Materializes a sparse column as an empty extra field, but only when it is neither in the
        /// schema nor already extra and the sparse set knows the index.
        /// </summary>
        private void EnsureSparseField(int index)
        {
            if (SparseColumns is null
                || Page.Schema.TryGetSlot(index, out _)
                || TryExtraField(index, out _)
                || !SparseColumns.TryGet(index, out ColumnInterface column))
            {
                return;
            }

            ExtraFields ??= new Dictionary<int, FieldData>();
            ExtraColumns ??= new Dictionary<int, ColumnInterface>();
            ExtraFields[index] = new FieldData();
            ExtraColumns[index] = column;
        }

        internal CompactRowData(CompactRowPage page, int offset)
        {
            Page = page;
            Offset = offset;
        }

        /// <summary>
        /// Returns a view of the page's UTF-8 bytes only when those bytes are the current value:
        /// extra fields, columns outside the schema and slots with a modified edit all return
        /// false.
        /// </summary>
        internal bool TryGetCompactUtf8Field(int columnIndex, out CompactUtf8Field field)
        {
            field = default;
            if (TryExtraField(columnIndex, out _) || !Page.Schema.TryGetSlot(columnIndex, out int slot))
            {
                return false;
            }

            if (TryEdit(slot, out EditValue edit) && edit.IsModified)
            {
                return false;
            }

            if (!Page.TryGetUtf8Field(slot, Offset, out Utf8ColumnStorage storage, out int length))
            {
                return false;
            }

            field = new CompactUtf8Field(storage, Offset, length);
            return true;
        }

        /// <summary>
        /// A false result means either side could not supply a compact UTF-8 field, not only that
        /// the contents differ.
        /// </summary>
        internal bool CompactUtf8Equals(int columnIndex, CompactRowData other)
        {
            if (!TryGetCompactUtf8Field(columnIndex, out CompactUtf8Field left)
                || !other.TryGetCompactUtf8Field(columnIndex, out CompactUtf8Field right))
            {
                return false;
            }

            return left.ContentsEqual(right);
        }

        public bool WillInsert { get; set; }

        public bool WillDelete { get; set; }

        public string AfterColumn { get; set; }

        /// <summary>
        /// Builds the column list from the schema plus ExtraColumns, then drops retired indexes;
        /// callers such as ColumnChanges sort the returned list.
        /// </summary>
        public List<ColumnInterface> AllColumns
        {
            get
            {
                List<ColumnInterface> columns = Page.Schema.CopyColumns(ExtraColumns);
                if (RetiredMongoFields != null)
                {
                    columns.RemoveAll(c => RetiredMongoFields.Contains(c.Index));
                }

                return columns;
            }
        }

        internal bool UsesDenseIndexes => Page.Schema.UsesDenseIndexes;

        /// <summary>
        /// A page with capacity 1 already belongs to a single row, so the row is returned as is;
        /// otherwise a one-row page is built from the current column set and this row is added to
        /// it.
        /// </summary>
        internal CompactRowData DetachedCopy()
        {
            if (Page.Capacity == 1)
            {
                return this;
            }

            CompactRowPage page = new CompactRowPage(new CompactRowSchema(AllColumns), 1, false, null);
            return page.Add(this);
        }

        /// <summary>
        /// Writes a base value straight into the page with no edit tracking; columns without a
        /// schema slot, including extra fields, are ignored.
        /// </summary>
        internal void ImportField(int columnIndex, string value, bool isHex = false, byte[] binary = null)
        {
            if (Page.Schema.TryGetSlot(columnIndex, out int slot))
            {
                Page.Import(slot, Offset, value, isHex, binary);
            }
        }

        internal void ImportUtf8Field(int columnIndex, IntPtr source, int length)
        {
            if (Page.Schema.TryGetSlot(columnIndex, out int slot))
            {
                Page.ImportUtf8(slot, Offset, source, length);
            }
        }

        /// <summary>
        /// Takes a schema slot rather than a column index, and sets every part of the edit at once;
        /// passing isModified false can record a constant that does not count as a change.
        /// </summary>
        internal void ImportEdit(int slot, string editedData, string constant, bool isModified = true, bool? editedIsHex = null)
        {
            EditValue edit = EditForSlot(slot);
            edit.EditedData = editedData;
            edit.Constant = constant;
            edit.IsModified = isModified;
            edit.IsHex = editedIsHex;
        }

        /// <summary>
        /// Lowercase alias that forwards to Raw(name).
        /// </summary>
        public string raw(string name) => Raw(name);

        /// <summary>
        /// Returns null when the name matches no schema, extra or sparse column.
        /// </summary>
        public string Raw(string name)
        {
            if (!TryResolveIndex(name, out int index))
            {
                return null;
            }

            return Raw(index);
        }

        /// <summary>
        /// Returns the base value only, ignoring any pending edit; LastRaw gives the edited value.
        /// </summary>
        public string Raw(int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                return field.Data;
            }

            if (!Page.Schema.TryGetSlot(index, out int slot))
            {
                return null;
            }

            return Page.Get(slot, Offset);
        }

        /// <summary>
        /// Gives the value the row will have after ApplyChanges: the edited data when modified,
        /// otherwise the base value.
        /// </summary>
        public string LastRaw(int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                return field.IsModified ? field.EditedData : field.Data;
            }

            if (!Page.Schema.TryGetSlot(index, out int slot))
            {
                return null;
            }

            if (TryEdit(slot, out EditValue edit) && edit.IsModified)
            {
                return edit.EditedData;
            }

            return Page.Get(slot, Offset);
        }

        public string LastRaw(string name)
        {
            if (!TryResolveIndex(name, out int index))
            {
                return null;
            }

            return LastRaw(index);
        }

        /// <summary>
        /// When an unmodified edit exists, its constant is still reported, so a constant restored
        /// by DiscardChanges keeps rendering while raw falls back to the page value.
        /// </summary>
        internal void GetRenderValue(int index, out string constant, out string raw, out bool isModified)
        {
            if (TryExtraField(index, out FieldData field))
            {
                constant = field.Constant;
                isModified = field.IsModified;
                raw = isModified ? field.EditedData : field.Data;
                return;
            }

            if (!Page.Schema.TryGetSlot(index, out int slot))
            {
                constant = null;
                raw = null;
                isModified = false;
                return;
            }

            if (TryEdit(slot, out EditValue edit))
            {
                constant = edit.Constant;
                isModified = edit.IsModified;
                raw = isModified ? edit.EditedData : Page.Get(slot, Offset);
                return;
            }

            constant = null;
            isModified = false;
            raw = Page.Get(slot, Offset);
        }

        /// <summary>
        /// Same lookup order as the overload above, but page values go through GetForRender with a
        /// character limit; edited data and extra-field values are returned in full and never
        /// flagged as a formatted preview.
        /// </summary>
        internal void GetRenderValue(int index, int maximumCharacters, out string constant, out string raw, out bool isModified, out bool isFormattedPreview)
        {
            isFormattedPreview = false;
            if (TryExtraField(index, out FieldData field))
            {
                constant = field.Constant;
                isModified = field.IsModified;
                raw = isModified ? field.EditedData : field.Data;
                return;
            }

            if (!Page.Schema.TryGetSlot(index, out int slot))
            {
                constant = null;
                raw = null;
                isModified = false;
                return;
            }

            if (TryEdit(slot, out EditValue edit))
            {
                constant = edit.Constant;
                isModified = edit.IsModified;
                raw = isModified ? edit.EditedData : Page.GetForRender(slot, Offset, maximumCharacters, out isFormattedPreview);
                return;
            }

            constant = null;
            isModified = false;
            raw = Page.GetForRender(slot, Offset, maximumCharacters, out isFormattedPreview);
        }

        /// <summary>
        /// Reports the base hex flag; a pending hex change is read with EditedIsHex.
        /// </summary>
        public bool IsHex(int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                return field.IsHex;
            }

            return Page.Schema.TryGetSlot(index, out int slot) && Page.IsHex(slot, Offset);
        }

        /// <summary>
        /// Null means the pending edit carries no hex override, or there is no edit at all.
        /// </summary>
        public bool? EditedIsHex(int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                return field.EditedIsHex;
            }

            if (Page.Schema.TryGetSlot(index, out int slot) && TryEdit(slot, out EditValue edit))
            {
                return edit.IsHex;
            }

            return null;
        }

        public string Constant(int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                return field.Constant;
            }

            if (Page.Schema.TryGetSlot(index, out int slot) && TryEdit(slot, out EditValue edit))
            {
                return edit.Constant;
            }

            return null;
        }

        public string Constant(string name)
        {
            if (!TryResolveIndex(name, out int index))
            {
                return null;
            }

            return Constant(index);
        }

        public string EditedRaw(int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                return field.EditedData;
            }

            if (Page.Schema.TryGetSlot(index, out int slot) && TryEdit(slot, out EditValue edit))
            {
                return edit.EditedData;
            }

            return null;
        }

        public string EditedRaw(string name)
        {
            if (!TryResolveIndex(name, out int index))
            {
                return null;
            }

            return EditedRaw(index);
        }

        /// <summary>
        /// Adds a column known only to this row; any existing extra field at the same index is
        /// replaced with an empty one.
        /// </summary>
        public void Add(string name, int index, int id, DataType type)
        {
            RetiredMongoFields?.Remove(index);
            ExtraFields ??= new Dictionary<int, FieldData>();
            ExtraColumns ??= new Dictionary<int, ColumnInterface>();
            ExtraFields[index] = new FieldData();
            ExtraColumns[index] = new ColumnData(name, index, -1, id, 0, type, "", "", "", "");
        }

        public void Set(string value, string name)
        {
            if (TryResolveIndex(name, out int index))
            {
                Set(value, index);
            }
        }

        /// <summary>
        /// Overwrites the base value directly, bypassing edits, so the change never shows up in
        /// IsModified.
        /// </summary>
        public void Set(string value, int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                field.Data = value;
                return;
            }

            if (Page.Schema.TryGetSlot(index, out int slot))
            {
                Page.Set(slot, Offset, value);
            }
        }

        /// <summary>
        /// Lowercase alias that forwards to Update(name, value).
        /// </summary>
        public void update(string name, string value) => Update(name, value);

        public void Update(string name, string value)
        {
            if (name != null && TryResolveIndex(name, out int index))
            {
                Update(value, index);
            }
        }

        /// <summary>
        /// EnsureSparseField runs first so that a sparse column becomes an extra field and takes
        /// the branch below instead of being ignored.
        /// </summary>
        public void Update(string value, int index)
        {
            EnsureSparseField(index);

            if (TryExtraField(index, out FieldData field))
            {
                field.EditedData = value;
                field.EditedIsHex = null;
                field.Constant = null;
                // The flag follows whether the new value differs from the base: with Data "5",
                // Update("5") leaves IsModified false.
                field.IsModified = field.EditedData != field.Data;
                return;
            }

            if (!Page.Schema.TryGetSlot(index, out int slot))
            {
                return;
            }

            EditValue edit = EditForSlot(slot);
            // Captures any constant already on the edit before it is cleared, so DiscardChanges
            // can restore it.
            KeepBaseConstant(edit);
            edit.EditedData = value;
            edit.IsHex = null;
            edit.Constant = null;
            // A large UTF-8 value not held in memory cannot be compared cheaply, so any update to
            // it counts as a change.
            if (Page.IsUncachedLargeUtf8(slot, Offset))
            {
                edit.IsModified = true;
                return;
            }

            edit.IsModified = edit.EditedData != Page.Get(slot, Offset);
        }

        /// <summary>
        /// Like Update, but records the value as hex so ApplyChanges switches the field's hex flag.
        /// </summary>
        public void UpdateHex(string hex, int index)
        {
            EnsureSparseField(index);

            if (TryExtraField(index, out FieldData field))
            {
                field.EditedData = hex;
                field.EditedIsHex = true;
                field.Constant = null;
                // && binds tighter than ||: the value counts as changed when the text differs or
                // when a non-null hex value replaces a non-hex base; base text "AB" updated to hex
                // "AB" is therefore modified.
                field.IsModified = hex != field.Data || hex != null && !field.IsHex;
                return;
            }

            if (!Page.Schema.TryGetSlot(index, out int slot))
            {
                return;
            }

            EditValue edit = EditForSlot(slot);
            KeepBaseConstant(edit);
            edit.EditedData = hex;
            edit.IsHex = true;
            edit.Constant = null;
            if (Page.IsUncachedLargeUtf8(slot, Offset) || hex != null && !Page.IsHex(slot, Offset))
            {
                edit.IsModified = true;
                return;
            }

            edit.IsModified = hex != Page.Get(slot, Offset);
        }

        /// <summary>
        /// True only for a schema column holding an unloaded large UTF-8 value with no modification
        /// pending.
        /// </summary>
        internal bool HasUnmodifiedLargeUtf8(int index)
        {
            return !IsModified(index) && Page.Schema.TryGetSlot(index, out int slot)
                && Page.IsUncachedLargeUtf8(slot, Offset);
        }

        /// <summary>
        /// For schema columns the whole edit is removed, including any saved base constant, unlike
        /// DiscardChanges which restores it.
        /// </summary>
        internal void RevertColumn(int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                field.EditedData = null;
                field.EditedIsHex = null;
                field.Constant = null;
                field.IsModified = false;
                return;
            }

            if (Edits != null && Page.Schema.TryGetSlot(index, out int slot))
            {
                Edits.Remove(slot);
            }
        }

        /// <summary>
        /// Lowercase alias that forwards to UpdateConstant with the arguments swapped into value,
        /// name order.
        /// </summary>
        public void setConstant(string name, string value) => UpdateConstant(value, name);

        /// <summary>
        /// A constant replaces edited data instead of sitting beside it; setting a null constant
        /// clears the modified flag.
        /// </summary>
        public void UpdateConstant(string value, int index)
        {
            EnsureSparseField(index);

            if (TryExtraField(index, out FieldData field))
            {
                field.Constant = value;
                field.EditedData = null;
                field.EditedIsHex = null;
                field.IsModified = value != null;
                return;
            }

            if (!Page.Schema.TryGetSlot(index, out int slot))
            {
                return;
            }

            EditValue edit = EditForSlot(slot);
            KeepBaseConstant(edit);
            edit.Constant = value;
            edit.EditedData = null;
            edit.IsHex = null;
            edit.IsModified = value != null;
        }

        public void UpdateConstant(string value, string name)
        {
            if (TryResolveIndex(name, out int index))
            {
                UpdateConstant(value, index);
            }
        }

        /// <summary>
        /// Key equality compares base values through Raw, so pending edits on either row are not
        /// considered.
        /// </summary>
        public bool Compare(RowInterface row, List<int> keys)
        {
            foreach (int key in keys)
            {
                if (row.Raw(key) != Raw(key))
                {
                    return false;
                }
            }

            return true;
        }

        public bool Compare(RowInterface row, List<string> keys)
        {
            foreach (string key in keys)
            {
                if (row.Raw(key) != Raw(key))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The first key whose base values differ decides the order; directions must have an entry
        /// for each key up to that point.
        /// </summary>
        public int Compare(RowInterface row, List<ColumnInterface> keys, List<bool> directions)
        {
            for (int index = 0; index < keys.Count; index++)
            {
                ColumnInterface column = keys[index];
                string raw = Raw(column.Index);
                string other = row.Raw(column.Index);
                if (raw != other)
                {
                    return Compare(row, column, directions[index]);
                }
            }

            return 0;
        }

        /// <summary>
        /// Copies the other row's modified fields into this row's edits and returns how many were
        /// copied; indexes are assumed to mean the same column in both rows.
        /// </summary>
        public int Merge(RowInterface row)
        {
            int merged = 0;
            // Sparse columns modified in the other row are materialized first so they appear in
            // AllColumns below and can receive the edit.
            if (SparseColumns != null)
            {
                foreach (ColumnInterface rowColumn in row.AllColumns)
                {
                    if (row.IsModified(rowColumn.Index))
                    {
                        EnsureSparseField(rowColumn.Index);
                    }
                }
            }

            foreach (ColumnInterface column in AllColumns)
            {
                if (row.IsModified(column.Index))
                {
                    if (TryExtraField(column.Index, out FieldData field))
                    {
                        field.IsModified = true;
                        field.EditedData = row.EditedRaw(column.Index);
                        field.EditedIsHex = row.EditedIsHex(column.Index);
                        field.Constant = row.Constant(column.Index);
                    }
                    else if (Page.Schema.TryGetSlot(column.Index, out int slot))
                    {
                        EditValue edit = EditForSlot(slot);
                        edit.IsModified = true;
                        edit.EditedData = row.EditedRaw(column.Index);
                        edit.IsHex = row.EditedIsHex(column.Index);
                        edit.Constant = row.Constant(column.Index);
                    }

                    merged++;
                }
            }

            // The delete flag is taken from the other row whether or not any field was merged.
            WillDelete = row.WillDelete;
            return merged;
        }

        public bool IsModified(int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                return field.IsModified;
            }

            return Page.Schema.TryGetSlot(index, out int slot)
                && TryEdit(slot, out EditValue edit)
                && edit.IsModified;
        }

        public bool IsModified(string name)
        {
            return TryResolveIndex(name, out int index) && IsModified(index);
        }

        /// <summary>
        /// Any modified schema edit or extra field makes the row count as modified; edits recorded
        /// with IsModified false do not.
        /// </summary>
        public bool IsModified()
        {
            if (Edits != null && Edits.Values.Any(edit => edit.IsModified))
            {
                return true;
            }

            return ExtraFields != null && ExtraFields.Values.Any(field => field.IsModified);
        }

        /// <summary>
        /// Columns are excluded by Name, not by Org_Name or index.
        /// </summary>
        public bool IsModifiedExcept(List<string> columns)
        {
            foreach (ColumnInterface column in AllColumns)
            {
                if (!columns.Contains(column.Name) && IsModified(column.Index))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Commits pending edits into the page and clears the insert and delete flags.
        /// </summary>
        public void ApplyChanges()
        {
            WillDelete = false;
            WillInsert = false;
            if (Edits != null)
            {
                foreach (KeyValuePair<int, EditValue> pair in Edits)
                {
                    if (!pair.Value.IsModified)
                    {
                        continue;
                    }

                    // A constant-only edit has null EditedData, and that value is written as is.
                    Page.Set(pair.Key, Offset, pair.Value.EditedData);
                    bool? isHex = pair.Value.IsHex;
                    // An explicit hex override is applied as given; without one, a slot the page
                    // reports as hex after the write has hex reapplied.
                    if (isHex.HasValue)
                    {
                        Page.ApplyHexEdit(pair.Key, Offset, isHex.GetValueOrDefault());
                    }
                    else if (Page.IsHex(pair.Key, Offset))
                    {
                        Page.ApplyHexEdit(pair.Key, Offset, true);
                    }
                }

                // Dropping the map also drops saved base constants, so a later DiscardChanges has
                // nothing to restore.
                Edits = null;
            }

            if (ExtraFields != null)
            {
                foreach (FieldData field in ExtraFields.Values)
                {
                    if (field.IsModified)
                    {
                        field.Data = field.EditedData;
                        bool? isHex = field.EditedIsHex;
                        if (isHex.HasValue)
                        {
                            field.IsHex = isHex.GetValueOrDefault();
                        }

                        // Cached binary bytes are cleared once the field holds hex text.
                        if (field.IsHex)
                        {
                            field.Binary = null;
                        }
                    }

                    // Edit state is reset on every extra field, modified or not.
                    field.Constant = null;
                    field.EditedData = null;
                    field.EditedIsHex = null;
                    field.IsModified = false;
                }
            }
        }

        /// <summary>
        /// Rolls back modified edits only; unmodified edits, such as a constant recorded with
        /// IsModified false, stay in place.
        /// </summary>
        public void DiscardChanges()
        {
            WillDelete = false;
            WillInsert = false;
            if (Edits != null)
            {
                // Keys are collected into a list first because entries are removed from Edits
                // inside the loop.
                List<int> changed = Edits.Where(pair => pair.Value.IsModified).Select(pair => pair.Key).ToList();
                foreach (int slot in changed)
                {
                    EditValue edit = Edits[slot];
                    // An edit that began from a constant goes back to that constant state instead
                    // of being removed.
                    if (edit.BaseConstant != null)
                    {
                        edit.Constant = edit.BaseConstant;
                        edit.EditedData = null;
                        edit.IsHex = null;
                        edit.IsModified = false;
                        continue;
                    }

                    Edits.Remove(slot);
                }

                if (Edits.Count == 0)
                {
                    Edits = null;
                }
            }

            if (ExtraFields != null)
            {
                foreach (FieldData field in ExtraFields.Values.Where(field => field.IsModified))
                {
                    field.Constant = null;
                    field.EditedData = null;
                    field.EditedIsHex = null;
                    field.IsModified = false;
                }
            }
        }

        /// <summary>
        /// Matches on Org_Name; with an empty list or no matching column, every column is returned,
        /// so primary ["id"] on a table without an "id" column yields all columns.
        /// </summary>
        public List<ColumnInterface> Primary(List<string> primary)
        {
            List<ColumnInterface> columns = new List<ColumnInterface>();
            List<ColumnInterface> all = AllColumns;

            if (primary.Count > 0)
            {
                foreach (ColumnInterface column in all)
                {
                    if (primary.Contains(column.Org_Name))
                    {
                        columns.Add(column);
                    }
                }
            }

            return columns.Count != 0 ? columns : all;
        }

        /// <summary>
        /// Sorts by column index so callers get changes in column order, then keeps modified
        /// columns that the item contains.
        /// </summary>
        public List<ColumnInterface> ColumnChanges(SQLItem item)
        {
            List<ColumnInterface> columns = AllColumns;
            columns.Sort((left, right) => left.Index.CompareTo(right.Index));
            return columns.FindAll(column => IsModified(column.Index) && item.ContainColumn(column));
        }

        public byte[] Binary(ColumnInterface column)
        {
            if (TryExtraField(column.Index, out FieldData field))
            {
                return field.Binary;
            }

            if (!Page.Schema.TryGetSlot(column.Index, out int slot))
            {
                return null;
            }

            return Page.Binary(slot, Offset);
        }

        /// <summary>
        /// Uses TryResolveColumn, which does not consult sparse columns, so an unmaterialized
        /// sparse name returns null.
        /// </summary>
        public byte[] Binary(string name)
        {
            if (!TryResolveColumn(name, out ColumnInterface column))
            {
                return null;
            }

            return Binary(column);
        }

        /// <summary>
        /// Sets only the flag and leaves the data untouched; for schema columns an empty edit is
        /// created when none exists.
        /// </summary>
        public void SetFieldModified(bool value, int index)
        {
            if (TryExtraField(index, out FieldData field))
            {
                field.IsModified = value;
                return;
            }

            if (Page.Schema.TryGetSlot(index, out int slot))
            {
                EditForSlot(slot).IsModified = value;
            }
        }

        public void SetFieldModified(bool value, string name)
        {
            if (TryResolveIndex(name, out int index))
            {
                SetFieldModified(value, index);
            }
        }

        /// <summary>
        /// Null sorts before any value when ascending and after it when descending.
        /// </summary>
        private int Compare(RowInterface row, ColumnInterface column, bool isAscending)
        {
            string raw = Raw(column.Index);
            string other = row.Raw(column.Index);

            if (raw == null)
            {
                return other == null ? 0 : isAscending ? -1 : 1;
            }

            if (other == null)
            {
                return isAscending ? 1 : -1;
            }

            // Numeric and money columns compare as decimals, so "10" sorts after "9"; money values
            // have "$" stripped before parsing.
            if (column.IsNumeric())
            {
                ExtendedNumerics.BigDecimal left = TryParseDecimal(raw);
                ExtendedNumerics.BigDecimal right = TryParseDecimal(other);
                return isAscending ? left.CompareTo(right) : right.CompareTo(left);
            }

            if (column.IsMoney())
            {
                ExtendedNumerics.BigDecimal left = TryParseDecimal(raw.Replace("$", string.Empty));
                ExtendedNumerics.BigDecimal right = TryParseDecimal(other.Replace("$", string.Empty));
                return isAscending ? left.CompareTo(right) : right.CompareTo(left);
            }

            // Other types use string.CompareTo, which is culture-sensitive.
            return isAscending ? raw.CompareTo(other) : other.CompareTo(raw);
        }

        /// <summary>
        /// Lookup order is schema name unless retired, then extra columns by a linear Name scan,
        /// then sparse columns; a sparse match returns its index without materializing it.
        /// </summary>
        private bool TryResolveIndex(string name, out int index)
        {
            if (Page.Schema.TryGetSlot(name, out int slot)
                && RetiredMongoFields?.Contains(Page.Schema.Columns[slot].Index) != true)
            {
                index = Page.Schema.Columns[slot].Index;
                return true;
            }

            if (ExtraColumns != null)
            {
                foreach (KeyValuePair<int, ColumnInterface> pair in ExtraColumns)
                {
                    if (pair.Value.Name == name)
                    {
                        index = pair.Key;
                        return true;
                    }
                }
            }

            index = -1;
            if (SparseColumns != null
                && SparseColumns.TryGet(name, out ColumnInterface sparse))
            {
                index = sparse.Index;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same order as TryResolveIndex but without the sparse step, since a column object is
        /// needed.
        /// </summary>
        private bool TryResolveColumn(string name, out ColumnInterface column)
        {
            if (Page.Schema.TryGetSlot(name, out int slot)
                && RetiredMongoFields?.Contains(Page.Schema.Columns[slot].Index) != true)
            {
                column = Page.Schema.Columns[slot];
                return true;
            }

            if (ExtraColumns != null)
            {
                foreach (ColumnInterface extra in ExtraColumns.Values)
                {
                    if (extra.Name == name)
                    {
                        column = extra;
                        return true;
                    }
                }
            }

            column = null;
            return false;
        }

        private bool TryExtraField(int index, out FieldData field)
        {
            if (ExtraFields != null && ExtraFields.TryGetValue(index, out FieldData value))
            {
                field = value;
                return true;
            }

            field = null;
            return false;
        }

        private bool TryEdit(int slot, out EditValue edit)
        {
            if (Edits != null && Edits.TryGetValue(slot, out EditValue value))
            {
                edit = value;
                return true;
            }

            edit = null;
            return false;
        }

        /// <summary>
        /// Saves the constant only when the edit is still a pure, unmodified constant with no
        /// edited data and none was saved yet; an edit imported as constant "DEFAULT" then updated
        /// to "x" keeps "DEFAULT" as its base constant.
        /// </summary>
        private static void KeepBaseConstant(EditValue edit)
        {
            if (edit.BaseConstant == null && !edit.IsModified && edit.Constant != null && edit.EditedData == null)
            {
                edit.BaseConstant = edit.Constant;
            }
        }

        /// <summary>
        /// Creates the map and the slot's entry on demand, so callers can assign to the returned
        /// edit straight away.
        /// </summary>
        private EditValue EditForSlot(int slot)
        {
            Edits ??= new Dictionary<int, EditValue>();
            if (!Edits.TryGetValue(slot, out EditValue edit))
            {
                edit = new EditValue();
                Edits[slot] = edit;
            }

            return edit;
        }

        /// <summary>
        /// Any parse failure yields zero, so unparsable text sorts as if it were 0.
        /// </summary>
        private static ExtendedNumerics.BigDecimal TryParseDecimal(string value)
        {
            try
            {
                return ExtendedNumerics.BigDecimal.Parse(value);
            }
            catch
            {
                return new ExtendedNumerics.BigDecimal(0);
            }
        }

        /// <summary>
        /// Pending state for one schema slot; IsHex null means no hex override, and BaseConstant is
        /// the constant DiscardChanges restores.
        /// </summary>
        private sealed class EditValue
        {
            internal string BaseConstant;
            internal string Constant;
            internal string EditedData;
            internal bool? IsHex;
            internal bool IsModified;
        }
    }
}
