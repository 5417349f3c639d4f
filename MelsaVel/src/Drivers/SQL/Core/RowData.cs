/*
 * Holds one row of a query result as two maps keyed by column index: Fields for values and edit
 * state, and Columns for column metadata. Edits go through Update, UpdateHex or UpdateConstant,
 * which set EditedData, EditedIsHex or Constant and the IsModified flag. ApplyChanges folds those
 * edits into Data, while DiscardChanges drops them. When SparseColumns is set, a field is created
 * on demand the first time something edits it, so reads of a column without a field return null or
 * false. Name-based members scan AllColumns and act on the first column whose Name matches, except
 * SetFieldModified, which acts on every match.
 */
using ExtendedNumerics;
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Core {
    public class RowData : RowInterface {
        #region Properties

        private readonly Dictionary<int, FieldDataInterface> Fields;
        private readonly Dictionary<int, ColumnInterface> Columns;
        /// <summary>
        /// When set, columns can be missing from Fields and Columns until an edit materialises them
        /// through EnsureSparseField; when null, EnsureSparseField does nothing.
        /// </summary>
        internal SparseRowColumns SparseColumns { get; set; }

        /// <summary>
        /// Replaces any existing column and field at column.Index, and the new field starts empty.
        /// </summary>
        internal void AddMongoRestoredField(ColumnInterface column) {
            Columns[column.Index] = column;
            Fields[column.Index] = new FieldData();
        }

        /// <summary>
        /// Acts only when sparse columns are in use and the index is negative; every other call
        /// returns without removing anything.
        /// </summary>
        internal void RemoveMongoRestoredField(int index) {
            if (SparseColumns == null || index >= 0) {
                return;
            }
            Fields.Remove(index);
            Columns.Remove(index);
        }

        /// <summary>
        /// Creates an empty field only if the row is sparse, has no field at index yet, and
        /// SparseColumns knows the index, so existing edits are never overwritten.
        /// </summary>
        private void EnsureSparseField(int index) {
            if (SparseColumns == null || Fields.ContainsKey(index)) {
                return;
            }
            if (SparseColumns.TryGet(index, out ColumnInterface column)) {
                Columns[index] = column;
                Fields[index] = new FieldData();
            }
        }

        /// <summary>
        /// Resolves the name through SparseColumns rather than AllColumns, because an
        /// unmaterialised column is not in Columns yet.
        /// </summary>
        private void EnsureSparseField(string name) {
            if (name == null || SparseColumns == null) {
                return;
            }
            if (SparseColumns.TryGet(name, out ColumnInterface column)) {
                EnsureSparseField(column.Index);
            }
        }

        /// <summary>
        /// Builds a new list on every call, so each name lookup below costs a copy plus a linear
        /// scan; the order follows the dictionary, not Index.
        /// </summary>
        public List<ColumnInterface> AllColumns {
            get {
                return Columns.Values.ToList();
            }
        }

        public bool WillDelete {
            get; set;
        }

        public bool WillInsert {
            get; set;
        }

        public String AfterColumn {
            get; set;
        }
        #endregion

        #region Read interface
        public String raw(string name) {
            return Raw(name);
        }

        /// <summary>
        /// Returns the loaded Data and ignores any pending edit.
        /// </summary>
        public String Raw(int index) {
            if (Fields.ContainsKey(index)) {
                return Fields[index].Data;
            } else {
                return null;
            }
        }

        public bool IsHex(int index) {
            return Fields.ContainsKey(index) && Fields[index].IsHex;
        }

        /// <summary>
        /// Returns null both when no field exists and when the pending edit has not chosen hex or
        /// text form.
        /// </summary>
        public bool? EditedIsHex(int index) {
            FieldDataInterface field;
            if (!Fields.TryGetValue(index, out field)) {
                return null;
            }
            return field.EditedIsHex;
        }

        /// <summary>
        /// Gives the value the row would have after ApplyChanges: pending text when modified,
        /// otherwise the loaded Data. A pending constant yields null here because UpdateConstant
        /// clears EditedData.
        /// </summary>
        public string LastRaw(int index) {
            if (Fields.ContainsKey(index)) {
                var field = Fields[index];
                if (field.IsModified) {
                    return field.EditedData;
                }
                return field.Data;
            } else {
                return null;
            }
        }

        public string LastRaw(string name) {
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    return LastRaw(column.Index);
                }
            }
            return null;
        }

        public String EditedRaw(int index) {
            if (Fields.ContainsKey(index)) {
                return Fields[index].EditedData;
            } else {
                return null;
            }
        }

        public String Constant(int index) {
            if (Fields.ContainsKey(index)) {
                return Fields[index].Constant;
            } else {
                return null;
            }
        }

        public String Constant(string name) {
            var column = AllColumns.FirstOrDefault(o => o.Name == name);
            if (column != null) {
                return Constant(column.Index);
            } else {
                return null;
            }
        }

        /// <summary>
        /// A missing or null field counts as unmodified.
        /// </summary>
        public bool IsModified(int index) {
            if (Fields.ContainsKey(index)) {
                var field = Fields[index];
                if (field == null)
                    return false;
                return field.IsModified;
            } else {
                return false;
            }
        }

        public bool IsModified(string name) {
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    return IsModified(column.Index);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true as soon as any field has a pending edit, including sparse fields created by
        /// edits.
        /// </summary>
        public bool IsModified() {
            foreach (var item in Fields) {
                if (item.Value.IsModified) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// columns lists the names to ignore; only modifications in other columns count.
        /// </summary>
        public bool IsModifiedExcept(List<string> columns) {
            foreach (var column in AllColumns) {
                if (!columns.Contains(column.Name))
                    if (Fields[column.Index].IsModified)
                        return true;
            }
            return false;
        }

        public string Raw(string name) {
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    return Raw(column.Index);
                }
            }
            return null;
        }

        public String EditedRaw(string name) {
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    return EditedRaw(column.Index);
                }
            }
            return null;
        }

        /// <summary>
        /// For each modified field, Data takes EditedData and IsHex takes EditedIsHex when one was
        /// chosen, and a hex value clears Binary. Every field's edit state is then reset, modified
        /// or not. After a constant edit Data becomes null, since UpdateConstant left EditedData
        /// null.
        /// </summary>
        public void ApplyChanges() {
            WillDelete = false;
            WillInsert = false;

            foreach (var item in Columns) {
                if (Fields.ContainsKey(item.Key)) {
                    FieldDataInterface field = Fields[item.Key];
                    if (field.IsModified) {
                        field.Data = field.EditedData;
                        if (field.EditedIsHex != null) {
                            field.IsHex = (bool)field.EditedIsHex;
                        }
                        if (field.IsHex) {
                            field.Binary = null;
                        }
                    }
                    field.Constant = null;
                    field.EditedData = null;
                    field.EditedIsHex = null;
                    field.IsModified = false;
                }
            }

        }
        /// <summary>
        /// Resets the edit state and the delete and insert flags without touching Data, IsHex or
        /// Binary.
        /// </summary>
        public void DiscardChanges() {
            WillDelete = false;
            WillInsert = false;

            foreach (var item in Columns) {
                if (Fields.ContainsKey(item.Key)) {
                    FieldDataInterface field = Fields[item.Key];
                    field.Constant = null;
                    field.EditedData = null;
                    field.EditedIsHex = null;
                    field.IsModified = false;
                }
            }
        }

        /// <summary>
        /// Matches on Org_Name, not Name. If primary is empty or nothing matches, all columns are
        /// returned, so the result is non-empty whenever the row has columns.
        /// </summary>
        public List<ColumnInterface> Primary(List<string> primary) {
            var columns = new List<ColumnInterface>();
            if (primary.Count > 0)
                foreach (var column in AllColumns) {
                    if (primary.Contains(column.Org_Name)) {
                        columns.Add(column);
                    }
                }
            if (columns.Count == 0) {
                columns = AllColumns;
            }
            return columns;
        }

        /// <summary>
        /// Returns the modified columns that item also contains, sorted by Index.
        /// </summary>
        public List<ColumnInterface> ColumnChanges(SQLItem item) {
            var columns = AllColumns.ToList();
            columns.Sort((lhs, rhs) => lhs.Index.CompareTo(rhs.Index));
            return columns.FindAll(column =>
                (Fields[column.Index]?.IsModified ?? false) && item.ContainColumn(column)
            );
        }

        /// <summary>
        /// Registers a new column and an empty field at index, replacing any existing entry there.
        /// </summary>
        public void Add(string name, int index, int id, DataType type) {
            var column = new ColumnData(name, index, -1, id, 0, type,"", "", "", "");
            var field = new FieldData();
            Columns[index] = column;
            Fields[index] = field;
        }

        public void Set(string value, string name) {
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    Set(value, column.Index);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the loaded Data directly without marking the field modified. Only existing fields
        /// are touched, so a sparse column that is not yet materialised is ignored.
        /// </summary>
        public void Set(string value, int index) {
            if (Fields.ContainsKey(index)) {
                Fields[index].Data = value;
            }
        }

        /// <summary>
        /// Behaves the same as Update(name, value); both materialise a sparse field first so the
        /// name scan can find it.
        /// </summary>
        public void update(string name, string value) {
            EnsureSparseField(name);
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    Update(value, column.Index);
                    return;
                }
            }
        }

        public void Update(string name, string value) {
            EnsureSparseField(name);
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    Update(value, column.Index);
                    return;
                }
            }
        }

        /// <summary>
        /// IsModified compares by string value with the loaded Data: with Data "5", Update("5", i)
        /// leaves the field unmodified, while Update(null, i) on non-null Data marks it modified.
        /// EditedIsHex is reset so the edit counts as text, and any pending constant is dropped.
        /// </summary>
        public void Update(string value, int index) {
            EnsureSparseField(index);
            if (Fields.ContainsKey(index)) {
                Fields[index].EditedData = value;
                Fields[index].EditedIsHex = null;
                Fields[index].Constant = null;
                Fields[index].IsModified = Fields[index].EditedData != Fields[index].Data;
            }
        }

        /// <summary>
        /// The field is modified when the hex text differs from Data, or when it matches but the
        /// field was not hex before. For example, Data "AB" stored as text followed by
        /// UpdateHex("AB") still counts as a change of form.
        /// </summary>
        public void UpdateHex(string hex, int index) {
            EnsureSparseField(index);
            FieldDataInterface field;
            if (!Fields.TryGetValue(index, out field)) {
                return;
            }
            field.EditedData = hex;
            field.EditedIsHex = true;
            field.Constant = null;
            field.IsModified = hex != field.Data
                || (hex != null && !field.IsHex);
        }

        public void setConstant(string name, string value) {
            EnsureSparseField(name);
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    UpdateConstant(value, column.Index);
                    return;
                }
            }
        }

        /// <summary>
        /// A constant replaces any pending text or hex edit. Setting null clears the edit and marks
        /// the field unmodified.
        /// </summary>
        public void UpdateConstant(string value, int index) {
            EnsureSparseField(index);
            if (Fields.ContainsKey(index)) {
                Fields[index].Constant = value;
                Fields[index].EditedData = null;
                Fields[index].EditedIsHex = null;
                Fields[index].IsModified = value != null;
            }
        }

        public void UpdateConstant(string value, String name) {
            EnsureSparseField(name);
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    UpdateConstant(value, column.Index);
                    return;
                }
            }
        }

        #endregion

        /// <summary>
        /// Keeps the given dictionaries by reference, so later changes through this row show up in
        /// them as well.
        /// </summary>
        public RowData(Dictionary<int, FieldDataInterface> fields, Dictionary<int, ColumnInterface> columns) {
            this.Fields = fields;
            this.Columns = columns;
        }

#region Code Interface

        internal bool TryGetField(int index, out FieldDataInterface field) {
            return Fields.TryGetValue(index, out field);
        }

        /// <summary>
        /// Matches when every key's loaded raw value is equal on both rows; pending edits are not
        /// compared.
        /// </summary>
        public bool Compare(RowInterface row, List<int> keys) {
            foreach (var item in keys) {
                if (row.Raw(item) != Raw(item)) {
                    return false;
                }
            }
            return true;
        }

        public bool Compare(RowInterface row, List<string> keys) {
            foreach (var item in keys) {
                if (row.Raw(item) != Raw(item)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The first key whose raw values differ decides the order using that key's direction,
        /// where true means ascending. Rows equal on every key return 0.
        /// </summary>
        public int Compare(RowInterface row, List<ColumnInterface> keys, List<bool> directions) {
            for (int i = 0; i < keys.Count; i++) {
                var column = keys[i];
                var left = Raw(column.Index);
                var right = row.Raw(column.Index);
                if (left == right)
                    continue;
                bool isAsc = directions[i];
                return Compare(row, column, isAsc);
            }
            return 0;
        }

        /// <summary>
        /// Nulls sort before values when ascending and after them when descending. Numeric columns
        /// compare as BigDecimal, so "10" sorts after "9", although as plain text it would sort
        /// before; money columns drop "$" before parsing. Other columns use string.CompareTo, which
        /// is culture-sensitive.
        /// </summary>
        private int Compare(RowInterface row, ColumnInterface col, bool isAsc) {
            var myValue = Raw(col.Index);
            var rowValue = row.Raw(col.Index);
            if (myValue == null) {
                if (rowValue == null) {
                    return 0;
                }

                if (isAsc) {
                    return -1;
                }

                return 1;
            }

            if (rowValue == null) {
                if (isAsc) {
                    return 1;
                }

                return -1;
            }

            if (col.IsNumeric()) {
                // Unparseable text becomes 0 through TryParseDecimal, so "abc" ties with "0".
                var myValueNumber = TryParseDecimal(myValue);
                var rowValueNumber = TryParseDecimal(rowValue);

                if (isAsc) {
                    return myValueNumber.CompareTo(rowValueNumber);
                } else {
                    return rowValueNumber.CompareTo(myValueNumber);
                }
            } else if (col.IsMoney()) {
                myValue = myValue.Replace("$", "");
                rowValue = rowValue.Replace("$", "");

                var myValueNumber = TryParseDecimal(myValue);
                var rowValueNumber = TryParseDecimal(rowValue);

                if (isAsc) {
                    return myValueNumber.CompareTo(rowValueNumber);
                } else {
                    return rowValueNumber.CompareTo(myValueNumber);
                }
            }

            if (isAsc) {
                return myValue.CompareTo(rowValue);
            } else {
                return rowValue.CompareTo(myValue);
            }
        }

        /// <summary>
        /// Copies pending edits from row onto this one for every column modified there,
        /// materialising sparse fields first so the edits have a field to land in. Returns how many
        /// columns were copied. WillDelete is taken from row, while WillInsert is left unchanged.
        /// </summary>
        public int Merge(RowInterface row) {
            var num = 0;
            if (SparseColumns != null) {
                foreach (var column in row.AllColumns) {
                    if (row.IsModified(column.Index)) {
                        EnsureSparseField(column.Index);
                    }
                }
            }
            foreach (var column in AllColumns) {
                if (Fields.ContainsKey(column.Index) && row.IsModified(column.Index)) {
                    Fields[column.Index].IsModified = true;
                    Fields[column.Index].EditedData = row.EditedRaw(column.Index);
                    Fields[column.Index].EditedIsHex = row.EditedIsHex(column.Index);
                    Fields[column.Index].Constant = row.Constant(column.Index);
                    num += 1;
                }
            }

            WillDelete = row.WillDelete;

            return num;
        }

        public byte[] Binary(ColumnInterface column) {
            if (Fields.ContainsKey(column.Index)) {
                return Fields[column.Index].Binary;
            } else {
                return null;
            }
        }

        public byte[] Binary(string name) {
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    return Binary(column);
                }
            }
            return null;
        }

        /// <summary>
        /// Requires an existing field at index; otherwise the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public void SetFieldModified(bool value, int index) {
            Fields[index].IsModified = value;
        }

        /// <summary>
        /// Unlike the other name lookups, keeps scanning and sets every column with that name.
        /// </summary>
        public void SetFieldModified(bool value, String name) {
            foreach (var column in AllColumns) {
                if (column.Name == name) {
                    SetFieldModified(value, column.Index);
                }
            }
        }

        /// <summary>
        /// Any exception from BigDecimal.Parse yields 0 instead of propagating, so sorting never
        /// fails on bad numeric text.
        /// </summary>
        private BigDecimal TryParseDecimal(string value) {
            try {
                return BigDecimal.Parse(value);
            } catch (System.Exception) {
                return new BigDecimal(0);
            }
        }

#endregion
    }
}
