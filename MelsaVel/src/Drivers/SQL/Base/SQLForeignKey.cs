using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// A foreign key: the child table's columns that reference the parent table's columns, with
    /// the ON UPDATE / ON DELETE rules, and the edit pending on it.
    /// </summary>
    public class SQLForeignKey
    {
        public SQLForeignKey(string constraintName, string parentSchema, string parentName, List<string> parentColumns,
            string childSchema, string childName, List<string> childColumns, string onUpdate, string onDelete)
        {
            ConstraintName = constraintName;
            ParentSchema = parentSchema;
            ParentName = parentName;
            ParentColumns = parentColumns ?? new List<string>();
            ChildSchema = childSchema;
            ChildName = childName;
            ChildColumns = childColumns ?? new List<string>();
            OnUpdate = onUpdate;
            OnDelete = onDelete;
        }

        /// <summary>A copy to edit; the pending state of the original is not copied.</summary>
        public SQLForeignKey(SQLForeignKey other)
            : this(other.ConstraintName, other.ParentSchema, other.ParentName, other.ParentColumns.ToList(),
                other.ChildSchema, other.ChildName, other.ChildColumns.ToList(), other.OnUpdate, other.OnDelete)
        {
            ParentNames = other.ParentNames.ToList();
        }

        public string ConstraintName { get; set; }
        public string ParentSchema { get; set; }
        public string ParentName { get; set; }
        public List<string> ParentColumns { get; set; }
        public string ChildSchema { get; set; }
        public string ChildName { get; set; }
        public List<string> ChildColumns { get; set; }
        public string OnUpdate { get; set; }
        public string OnDelete { get; set; }
        /// <summary>
        /// The parent's qualified name split in parts (scope, table) when the server gives it so;
        /// empty otherwise.
        /// </summary>
        public List<string> ParentNames { get; set; } = new List<string>();

        public bool WillInsert { get; set; }
        public bool WillDelete { get; set; }
        /// <summary>The key as edited, not saved yet; null when unchanged.</summary>
        public SQLForeignKey EditedForeignKey { get; set; }

        /// <summary>Set by the grid to open the parent rows a row's key points to.</summary>
        public Action<RowInterface, bool, object> ShowForeignKeyTables { get; set; }

        /// <summary>The parent's schema and table, from ParentNames when it has both parts.</summary>
        public (string, string) ParentInfo()
        {
            if (ParentNames != null && ParentNames.Count > 1)
            {
                return (ParentNames[0], ParentNames[1]);
            }
            return (ParentSchema, ParentName);
        }

        /// <summary>Whether the key is on the given child column.</summary>
        public bool Compare(string columnName)
        {
            return ChildColumns.Contains(columnName);
        }

        public string GetFullTitle()
        {
            var (schema, table) = ParentInfo();
            return schema + "." + table + " (" + string.Join(", ", ParentColumns) + ")";
        }

        public string GetShortTitle()
        {
            var (_, table) = ParentInfo();
            return table + " (" + string.Join(", ", ParentColumns) + ")";
        }

        /// <summary>Two keys are equal when they define the same constraint.</summary>
        public override bool Equals(object obj)
        {
            if (obj is not SQLForeignKey other) return false;
            if (ReferenceEquals(this, other)) return true;
            var (schema, table) = ParentInfo();
            var (otherSchema, otherTable) = other.ParentInfo();
            return ConstraintName == other.ConstraintName
                && schema == otherSchema && table == otherTable
                && ParentColumns.SequenceEqual(other.ParentColumns)
                && ChildSchema == other.ChildSchema && ChildName == other.ChildName
                && ChildColumns.SequenceEqual(other.ChildColumns)
                && OnUpdate == other.OnUpdate && OnDelete == other.OnDelete;
        }

        public override int GetHashCode()
        {
            return (ConstraintName ?? "").GetHashCode();
        }
    }
}
