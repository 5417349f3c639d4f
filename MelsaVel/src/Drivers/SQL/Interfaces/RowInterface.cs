/*
 * Describes one row: fields are reached by column name or index, each with raw, last, edited and
 * constant values and a hex flag. The row carries insert and delete marks and tracks modification
 * per field or as a whole. It also compares against another row on key columns and merges with
 * one.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    public enum RowType
    {
        Structure,
        Data,
        Index,
        View,
        Overview,
        Trigger,
        ItemStatistic,
        Unknown,
        Check
    }

    public interface RowInterface
    {
        bool WillInsert { get; set; }
        bool WillDelete { get; set; }
        String AfterColumn { get; set; }
        /// <summary>
        /// Several members come in lower- and upper-case pairs with the same parameters (raw and
        /// Raw, update and Update, setConstant beside UpdateConstant), and an implementer must
        /// supply both.
        /// </summary>
        string raw(string name);
        string Raw(string name);
        string Raw(int index);
        string LastRaw(int index);
        string LastRaw(string name);
        bool IsHex(int index);
        bool? EditedIsHex(int index);
        string Constant(int index);
        string Constant(string name);
        string EditedRaw(int index);
        string EditedRaw(string name);
        void Add(string name, int index, int id, DataType type);
        void Set(string value, string name);
        void Set(string value, int index);
        void update(string name, string value);
        void Update(string name, string value);
        void Update(string value, int index);
        void UpdateHex(string hex, int index);
        void setConstant(string name, string value);
        void UpdateConstant(string value, int index);
        void UpdateConstant(string value, string name);
        bool Compare(RowInterface row, List<int> keys);
        bool Compare(RowInterface row, List<string> keys);
        /// <summary>
        /// Unlike the two bool overloads above, this Compare returns an int and takes key columns
        /// together with a list of bool directions.
        /// </summary>
        int Compare(RowInterface row, List<ColumnInterface> keys, List<bool> directions);
        int Merge(RowInterface row);
        bool IsModified(int index);
        bool IsModified(string name);
        bool IsModified();
        bool IsModifiedExcept(List<string> columns);
        void ApplyChanges();
        void DiscardChanges();

        List<ColumnInterface> Primary(List<string> primary);
        List<ColumnInterface> ColumnChanges(SQLItem item);
        List<ColumnInterface> AllColumns { get; }
        byte[] Binary(ColumnInterface column);
        byte[] Binary(string name);
        /// <summary>
        /// The modification flag can also be set directly, by index or by name.
        /// </summary>
        void SetFieldModified(bool value, int index);
        void SetFieldModified(bool value, string name);
    }
}
