/*
 * Adapts one Elasticsearch field to the shared column interface. The constructor sets all identity
 * and type data once: it copies the name into Org_Name and the numeric value of the type into
 * TypeID, and fixes Charset at -1 and Size at 0. The type predicates then answer from Type alone.
 */
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.ElasticSearch
{
    /// <summary>
    /// Column descriptor for an Elasticsearch source. Exposes the field name
    /// as both <c>name</c> and <c>Name</c> and fills in the remaining
    /// <see cref="ColumnInterface"/> members with defaults appropriate for a
    /// non-relational source.
    /// </summary>
    internal sealed class ESColumnData : ColumnInterface
    {
        internal string MappingKind { get; }
        internal string SortField { get; }

        public string name => Name;
        public string Name { get; }
        public string Org_Name { get; }
        public string Org_TableOid { get; }
        public string Org_Schema { get; }
        public string Org_Table { get; }
        public int Index { get; }
        public int TypeID { get; }
        public int Charset { get; }
        public int Size { get; }
        public DataType Type { get; set; }
        public DatabaseType DefinedType { get; set; }
        public List<SQLForeignKey> ForeignKeys { get; set; } = new List<SQLForeignKey>();

        internal ESColumnData(
            string name,
            int index,
            DataType type,
            string schema = "",
            string table = "",
            string mappingKind = "",
            string sortField = null)
        {
            Name = name;
            Org_Name = name;
            Org_TableOid = "";
            Org_Schema = schema;
            Org_Table = table;
            Index = index;
            // TypeID is fixed here, so assigning Type later changes the predicates but not TypeID,
            // which Compare uses.
            TypeID = (int)type;
            Charset = -1;
            Size = 0;
            Type = type;
            MappingKind = mappingKind;
            SortField = sortField;
        }

        public bool IsInteger() { return false; }
        public bool IsFloat() { return Type == DataType.MG_number; }
        public bool IsNumeric() { return Type == DataType.MG_number; }
        public bool IsMoney() { return false; }
        /// <summary>
        /// Only MG_number and MG_bool columns are written without quotes, because those are the
        /// only types IsNumeric and IsBool accept.
        /// </summary>
        public bool NonQuoteNeeded() { return IsNumeric() || IsBool(); }
        public bool IsBytea() { return false; }
        public bool IsBool() { return Type == DataType.MG_bool; }
        public bool IsMoment() { return false; }
        public bool IsString() { return Type == DataType.MG_string; }
        public bool IsGeometry() { return false; }
        /// <summary>
        /// MG_array counts as JSON too, so arrays take the same path as MG_json wherever IsJson is
        /// checked.
        /// </summary>
        public bool IsJson() { return Type == DataType.MG_json || Type == DataType.MG_array; }
        public bool Compare(ColumnInterface column)
        {
            if (this == column) return true;
            // Columns also match when name, index and TypeID agree, even if their schema, table or
            // mapping details differ.
            if (Name == column.Name && Index == column.Index && TypeID == column.TypeID)
                return true;
            return false;
        }
    }
}
