/*
 * Holds the rows shown in a table grid and the per-cell strings each row exposes to bindings.
 * TableContentRowCollection is an observable list that adds or replaces many rows while batching
 * its notifications, and each TableContentRowItem stores one row's cells by column index. A cell
 * has four kinds of data, chosen by TableContentCellMeta: its text and its color sit in a dense
 * array, while custom colors, backgrounds and kinds sit in dictionaries created only when first
 * needed. String keys such as "3", "3_color", "3_background" and "3_kind" map onto those slots,
 * and any other key goes to a separate string dictionary. The SetValue methods raise
 * PropertyChanged with the same key form only when a value really changes, while the SetInitial
 * methods write silently.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control;

internal sealed class TableContentRowCollection : ObservableCollection<TableContentRowItem> {
    public int Capacity {
        get {
            // Reports the allocated size of the inner list when Items is a List<T>, and otherwise
            // falls back to Count.
            return Items is List<TableContentRowItem> rows ? rows.Capacity : Count;
        }
    }

    public void EnsureCapacity(int capacity) {
        // The capacity only grows: a non-positive request, a non-List backing store or a list that
        // is already large enough leaves it as it is.
        if (capacity <= 0 || Items is not List<TableContentRowItem> rows || rows.Capacity >= capacity) {
            return;
        }

        rows.Capacity = capacity;
    }

    public void AddRange(IReadOnlyList<TableContentRowItem> items) {
        // An empty batch returns before any event is raised.
        if (items.Count == 0) {
            return;
        }

        // CheckReentrancy throws if a CollectionChanged handler tries to change the collection
        // while it is still being notified.
        CheckReentrancy();
        // Adding through Items skips ObservableCollection's InsertItem, so each row gets its own
        // Add event with the index it lands at, while Count and Item[] are raised once after the
        // loop; for example, adding two rows to a list of 5 reports indexes 5 and 6.
        foreach (TableContentRowItem item in items) {
            int index = Count;
            Items.Add(item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
    }

    public void ReplaceWith(IReadOnlyList<TableContentRowItem> items) {
        // Swaps the whole content and raises a single Reset instead of per-item events; an empty
        // list still clears the rows and raises Reset.
        CheckReentrancy();
        Items.Clear();
        foreach (TableContentRowItem item in items) {
            Items.Add(item);
        }

        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
    }
}

internal sealed class TableContentRowItem : INotifyPropertyChanged {
    /// <summary>
    /// One column's slot in the dense array: the cell text and its color, where Custom means the
    /// actual color name is kept in CustomColors.
    /// </summary>
    private struct CellData {
        public string Value;
        public TableContentCellColor Color;
    }

    /// <summary>
    /// Starts empty and grows through Array.Resize to exactly the highest written index plus one;
    /// reads past the end return null or None.
    /// </summary>
    private CellData[] Cells = Array.Empty<CellData>();
    /// <summary>
    /// Sparse stores keyed by column index, left null until the first non-null write.
    /// </summary>
    private Dictionary<int, string> CustomColors;
    private Dictionary<int, string> Backgrounds;
    private Dictionary<int, string> Kinds;
    /// <summary>
    /// Values whose keys do not parse as a column key, stored under the full key string.
    /// </summary>
    private Dictionary<string, string> ExtraValues;

    public event PropertyChangedEventHandler PropertyChanged;

    public TableContentRowItem(RowInterface row, int columnCapacity = 0) {
        Row = row;
        // A positive capacity preallocates one slot per column, so the first writes need no
        // resizing.
        if (columnCapacity > 0) {
            Cells = new CellData[columnCapacity];
        }
    }

    public RowInterface Row { get; }

    public bool HasBackgrounds {
        get {
            // False both when the dictionary was never created and when every background has since
            // been removed.
            return Backgrounds?.Count > 0;
        }
    }

    public string GetValue(int columnIndex, TableContentCellMeta meta) {
        // Negative indexes never reach the storage; they read as null.
        if (columnIndex < 0) {
            return null;
        }

        switch (meta) {
            case TableContentCellMeta.Value: return GetCellValue(Cells, columnIndex);
            case TableContentCellMeta.Color: return GetCellColor(Cells, columnIndex);
            case TableContentCellMeta.Background: return GetSparseValue(Backgrounds, columnIndex);
            case TableContentCellMeta.Kind: return GetSparseValue(Kinds, columnIndex);
        }

        // A meta value not handled above falls through to null.
        return null;
    }

    public TableContentCellColor GetColor(int columnIndex) {
        if (columnIndex < 0 || columnIndex >= Cells.Length) {
            return TableContentCellColor.None;
        }

        return Cells[columnIndex].Color;
    }

    public string GetText(int columnIndex) {
        if (columnIndex < 0) {
            return null;
        }

        return GetCellValue(Cells, columnIndex);
    }

    public string GetBackground(int columnIndex) {
        if (columnIndex < 0) {
            return null;
        }

        return GetSparseValue(Backgrounds, columnIndex);
    }

    public void SetValue(int columnIndex, TableContentCellMeta meta, string value) {
        if (columnIndex < 0) {
            return;
        }

        // Each branch reports whether the stored value really changed, so setting the same string
        // twice raises no PropertyChanged.
        bool changed;
        switch (meta) {
            case TableContentCellMeta.Value:
                changed = SetCellValue(ref Cells, columnIndex, value);
                break;
            case TableContentCellMeta.Color:
                changed = SetCellColor(columnIndex, value);
                break;
            case TableContentCellMeta.Background:
                changed = SetSparseValue(ref Backgrounds, columnIndex, value);
                break;
            case TableContentCellMeta.Kind:
                changed = SetSparseValue(ref Kinds, columnIndex, value);
                break;
            default:
                // An unrecognized meta value neither stores anything nor notifies.
                return;
        }

        if (changed) {
            RaisePropertyChanged(columnIndex, meta);
        }
    }

    /// <summary>
    /// Uses the same routing as SetValue but without a change check or PropertyChanged; a null
    /// value is ignored and leaves whatever was stored.
    /// </summary>
    public void SetInitialValue(int columnIndex, TableContentCellMeta meta, string value) {
        if (columnIndex < 0) {
            return;
        }

        switch (meta) {
            case TableContentCellMeta.Value:
                SetInitialCellValue(ref Cells, columnIndex, value);
                return;
            case TableContentCellMeta.Color:
                SetInitialCellColor(columnIndex, value);
                return;
            case TableContentCellMeta.Background:
                SetInitialSparseValue(ref Backgrounds, columnIndex, value);
                return;
            case TableContentCellMeta.Kind:
                SetInitialSparseValue(ref Kinds, columnIndex, value);
                return;
        }
    }

    /// <summary>
    /// Writes all four parts of one cell without notifying. Unlike SetInitialValue, the slot is
    /// always allocated, a null value overwrites the text and a null color resets the color to
    /// None, while a null background or kind leaves any existing entry in place.
    /// </summary>
    public void SetInitialCell(int columnIndex, string value, string colorName, string background, string kind) {
        if (columnIndex < 0) {
            return;
        }

        EnsureCellCapacity(ref Cells, columnIndex);
        Cells[columnIndex].Value = value;
        SetInitialCellColorInAllocatedSlot(columnIndex, colorName);
        SetInitialSparseValue(ref Backgrounds, columnIndex, background);
        SetInitialSparseValue(ref Kinds, columnIndex, kind);
    }

    public string GetValue(string key) {
        // Trace: "2_background" parses to column 2 with Background; "2_foo" fails to parse and is
        // looked up in ExtraValues under the whole string.
        if (TryParseKey(key, out var columnIndex, out var meta)) {
            return GetValue(columnIndex, meta);
        }

        return ExtraValues != null && ExtraValues.TryGetValue(key, out var value) ? value : null;
    }

    public void SetValue(string key, string value) {
        if (TryParseKey(key, out var columnIndex, out var meta)) {
            SetValue(columnIndex, meta, value);
            return;
        }

        if (SetExtraValue(key, value)) {
            // Extra values notify under the exact key they were stored with.
            RaisePropertyChanged(key);
        }
    }

    private static string GetCellValue(CellData[] cells, int columnIndex) {
        return columnIndex < cells.Length ? cells[columnIndex].Value : null;
    }

    private static bool SetCellValue(ref CellData[] cells, int columnIndex, string value) {
        // Writing null past the end counts as no change and does not grow the array.
        if (columnIndex >= cells.Length) {
            if (value == null) {
                return false;
            }

            Array.Resize(ref cells, columnIndex + 1);
        }

        // String == compares contents, so an equal string counts as unchanged.
        if (cells[columnIndex].Value == value) {
            return false;
        }

        cells[columnIndex].Value = value;
        return true;
    }

    private static void SetInitialCellValue(ref CellData[] cells, int columnIndex, string value) {
        if (value == null) {
            return;
        }

        EnsureCellCapacity(ref cells, columnIndex);
        cells[columnIndex].Value = value;
    }

    /// <summary>
    /// Custom resolves through CustomColors; known colors map back to their resource names, and
    /// None yields null.
    /// </summary>
    private string GetCellColor(CellData[] cells, int columnIndex) {
        if (columnIndex >= cells.Length) {
            return null;
        }

        TableContentCellColor color = cells[columnIndex].Color;
        return color == TableContentCellColor.Custom ? GetSparseValue(CustomColors, columnIndex) : GetCellColorName(color);
    }

    private bool SetCellColor(int columnIndex, string value) {
        // A known resource name maps to its enum, null maps to None, and any other string is
        // treated as a custom color name.
        TableContentCellColor knownColor = GetKnownCellColor(value);
        if (columnIndex >= Cells.Length) {
            if (knownColor == TableContentCellColor.None && value == null) {
                return false;
            }

            Array.Resize(ref Cells, columnIndex + 1);
        }

        // In the custom branch, only the same custom string on a cell that is already Custom
        // counts as unchanged; for example, setting "X" on column 1 stores CustomColors[1] = "X"
        // and marks the cell Custom.
        if (knownColor == TableContentCellColor.None && value != null) {
            string currentCustomColor = GetSparseValue(CustomColors, columnIndex);
            if (Cells[columnIndex].Color == TableContentCellColor.Custom && currentCustomColor == value) {
                return false;
            }

            if (CustomColors == null) {
                CustomColors = new Dictionary<int, string>();
            }

            CustomColors[columnIndex] = value;
            Cells[columnIndex].Color = TableContentCellColor.Custom;
            return true;
        }

        // Setting the same known color again, or null on a None cell, is reported as no change.
        if (Cells[columnIndex].Color == knownColor) {
            return Cells[columnIndex].Color == TableContentCellColor.Custom && GetSparseValue(CustomColors, columnIndex) != value;
        }

        // Leaving Custom, whether for a known color or for null, drops the custom entry so
        // GetCellColor cannot return it.
        if (Cells[columnIndex].Color == TableContentCellColor.Custom) {
            CustomColors?.Remove(columnIndex);
        }

        Cells[columnIndex].Color = knownColor;
        return true;
    }

    private void SetInitialCellColor(int columnIndex, string value) {
        // Null means there is nothing to write, so the array is not grown.
        if (GetKnownCellColor(value) == TableContentCellColor.None && value == null) {
            return;
        }

        EnsureCellCapacity(ref Cells, columnIndex);
        SetInitialCellColorInAllocatedSlot(columnIndex, value);
    }

    /// <summary>
    /// Expects the slot to exist already, because callers grow Cells first; known names and null
    /// store the enum directly.
    /// </summary>
    private void SetInitialCellColorInAllocatedSlot(int columnIndex, string value) {
        TableContentCellColor knownColor = GetKnownCellColor(value);
        if (knownColor == TableContentCellColor.None && value != null) {
            if (CustomColors == null) {
                CustomColors = new Dictionary<int, string>();
            }

            CustomColors[columnIndex] = value;
            Cells[columnIndex].Color = TableContentCellColor.Custom;
            return;
        }

        Cells[columnIndex].Color = knownColor;
    }

    private static TableContentCellColor GetKnownCellColor(string value) {
        // This mapping is the inverse of GetCellColorName, so a known name written through
        // SetValue reads back unchanged.
        switch (value) {
            case "GridRowBool": return TableContentCellColor.Bool;
            case "GridRowDateTime": return TableContentCellColor.DateTime;
            case "GridRowNumber": return TableContentCellColor.Number;
            case "GridRowString": return TableContentCellColor.String;
            case "SecondaryTextBrush": return TableContentCellColor.SecondaryText;
            case "GridRowOther": return TableContentCellColor.Other;
        }

        return TableContentCellColor.None;
    }

    private static string GetCellColorName(TableContentCellColor color) {
        switch (color) {
            case TableContentCellColor.Bool: return "GridRowBool";
            case TableContentCellColor.DateTime: return "GridRowDateTime";
            case TableContentCellColor.Number: return "GridRowNumber";
            case TableContentCellColor.String: return "GridRowString";
            case TableContentCellColor.SecondaryText: return "SecondaryTextBrush";
            case TableContentCellColor.Other: return "GridRowOther";
        }

        return null;
    }

    private static string GetSparseValue(Dictionary<int, string> values, int columnIndex) {
        return values != null && values.TryGetValue(columnIndex, out var value) ? value : null;
    }

    private static bool SetSparseValue(ref Dictionary<int, string> values, int columnIndex, string value) {
        if (value == null) {
            // Null deletes the entry and reports a change only if an entry existed.
            return values != null && values.Remove(columnIndex);
        }

        // The dictionary is created lazily, so rows without this data carry none.
        values ??= new Dictionary<int, string>();
        if (values.TryGetValue(columnIndex, out var currentValue) && currentValue == value) {
            return false;
        }

        values[columnIndex] = value;
        return true;
    }

    private static void SetInitialSparseValue(ref Dictionary<int, string> values, int columnIndex, string value) {
        // Null is skipped here rather than removed, unlike in SetSparseValue.
        if (value == null) {
            return;
        }

        values ??= new Dictionary<int, string>();
        values[columnIndex] = value;
    }

    private static void EnsureCellCapacity(ref CellData[] cells, int columnIndex) {
        // Example: index 4 on a 2-slot array resizes it to 5, and the new slots hold default
        // values.
        if (columnIndex >= cells.Length) {
            Array.Resize(ref cells, columnIndex + 1);
        }
    }

    private bool SetExtraValue(string key, string value) {
        if (value == null) {
            return ExtraValues != null && ExtraValues.Remove(key);
        }

        ExtraValues ??= new Dictionary<string, string>();
        if (ExtraValues.TryGetValue(key, out var currentValue) && currentValue == value) {
            return false;
        }

        ExtraValues[key] = value;
        return true;
    }

    private void RaisePropertyChanged(int columnIndex, TableContentCellMeta meta) {
        // The handler is checked before the key string is built, so no key is allocated when
        // nothing is listening.
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler == null) {
            return;
        }

        handler(this, new PropertyChangedEventArgs(BuildKey(columnIndex, meta)));
    }

    private void RaisePropertyChanged(string key) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
    }

    private static bool TryParseKey(string key, out int columnIndex, out TableContentCellMeta meta) {
        // NumberStyles.None accepts digits only, so a sign, spaces or a prefix such as "-1" or
        // "a_color" fails to parse, and a parsed key never yields a negative index.
        int separatorIndex = key.IndexOf('_');
        if (separatorIndex < 0) {
            meta = TableContentCellMeta.Value;
            return int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out columnIndex);
        }

        if (!int.TryParse(key.Substring(0, separatorIndex), NumberStyles.None, CultureInfo.InvariantCulture, out columnIndex)) {
            meta = TableContentCellMeta.Value;
            return false;
        }

        string suffix = key.Substring(separatorIndex + 1);
        meta = suffix switch {
            "color" => TableContentCellMeta.Color,
            "background" => TableContentCellMeta.Background,
            "kind" => TableContentCellMeta.Kind,
            _ => TableContentCellMeta.Value,
        };
        // An unknown suffix succeeds only when it is empty: "5_" reads as column 5's value, while
        // "5_abc" returns false and is handled as an extra key.
        return meta != TableContentCellMeta.Value || separatorIndex == key.Length - 1;
    }

    /// <summary>
    /// Produces the same key shapes TryParseKey accepts, so a raised property name can be passed
    /// back to GetValue(string); for example, (3, Color) gives "3_color" and (3, Value) gives "3".
    /// </summary>
    private static string BuildKey(int columnIndex, TableContentCellMeta meta) {
        string baseKey = columnIndex.ToString(CultureInfo.InvariantCulture);
        return meta switch {
            TableContentCellMeta.Color => baseKey + "_color",
            TableContentCellMeta.Background => baseKey + "_background",
            TableContentCellMeta.Kind => baseKey + "_kind",
            _ => baseKey,
        };
    }
}
