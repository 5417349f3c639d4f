/*
 * Turns DynamoDB query output into the program's generic row and column model for display. The
 * item-based GetRows first scans every item to build columns from the union of attribute names,
 * then builds one row per item, filling absent attributes with null. Rows are compact rows from a
 * CompactRowBuilder when the query asks for them and columns exist, and otherwise RowData objects
 * over per-index FieldData dictionaries. Attribute values are flattened to display strings
 * recursively, and each column's type comes from the first value seen under its name.
 */
using Amazon.DynamoDBv2.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;

using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Core;

namespace MelsaVel.Source.Drivers.DynamoDB
{
    /// <summary>
    /// Result container whose constructor starts Status at -1 and copies the query's compact-row
    /// flag; the static builders return lists and do not touch any instance.
    /// </summary>
    public class DNQueryResult : QueryResultInterface
    {
        public int      Status          { get; set; }
        public string   Message         { get; set; } = "";
        public int      RecordsAffected { get; set; }

        public List<RowInterface>     Rows            { get; set; } = new();
        public List<ColumnInterface>  Columns         { get; set; } = new();
        public long      StartTime       { get; set; }
        public long      EndTime         { get; set; }
        internal bool UseCompactRows { get; }


        public DNQueryResult(DNConnection connection, QueryParams query)
        {
            this.RecordsAffected = 0;
            this.Message = "";
            this.Columns = new List<ColumnInterface>();
            this.Rows    = new List<RowInterface>();
            this.Status  = -1;
            this.UseCompactRows = query.UseCompactRows;
        }


        /// <summary>
        /// Builds one string-typed column per name, with each index equal to the name's position
        /// and every column tagged with the item's schema and table name.
        /// </summary>
        public static List<ColumnInterface> GetColumns(List<string> names, QueryItem item)
        {
            var columns = new List<ColumnInterface>();

            for (int i = 0; i < names.Count; i++)
            {
                columns.Add(new ColumnData(names[i], i, -1, 0, -1, DataType.MG_string, "", "", item.Schema, item.Name));
            }

            return columns;
        }


        /// <summary>
        /// Converts rows of raw strings keyed by column index; an index outside a raw row's bounds,
        /// including a negative one, yields a null field rather than an error.
        /// </summary>
        public static List<RowInterface> GetRows(List<List<string>> raws, Dictionary<int, ColumnInterface> columns, bool useCompactRows = false)
        {
            var rows = new List<RowInterface>();
            // The compact builder gets columns sorted by key, and with no columns the code falls
            // back to RowData even when compact rows were requested.
            CompactRowBuilder? compactBuilder = useCompactRows && columns.Count > 0
                ? new CompactRowBuilder(columns.OrderBy(pair => pair.Key).Select(pair => pair.Value).ToList())
                : null;

            foreach (var raw in raws)
            {
                if (compactBuilder != null)
                {
                    var row = compactBuilder.CreateRow();
                    foreach (var pair in columns)
                    {
                        int index = pair.Key;
                        string? value = index >= 0 && index < raw.Count ? raw[index] : null;
                        row.ImportField(index, value);
                    }
                    rows.Add(row);
                    continue;
                }

                var fields = new Dictionary<int, FieldDataInterface>();
                foreach (var pair in columns)
                {
                    int index = pair.Key;
                    var field = new FieldData();
                    string? value = index >= 0 && index < raw.Count ? raw[index] : null;
                    field.Data       = value;
                    fields[index] = field;
                }

                var rowData = new RowData(fields, columns);
                rows.Add(rowData);
            }

            return rows;
        }


        public static Tuple<List<RowInterface>, List<ColumnInterface>> GetRows(List<Dictionary<string, AttributeValue>> raws, QueryParams query)
        {
            var columnsDict = new Dictionary<int, ColumnInterface>();
            var columnNameToIndex = new Dictionary<string, int>();

            QueryItem firstTableName = query.GuessTableName();

            // A name gets the next index the first time any item contains it, and its data type
            // and TypeDetail come from that first value only. For items {a: S, b: N} then {b: S,
            // c: BOOL}, columns are a=0, b=1 typed number, c=2, and the later string under b
            // leaves b a number.
            foreach (var row in raws)
            {
                foreach (var kvp in row)
                {
                    string columnName = kvp.Key;
                    var attributeValue = kvp.Value;

                    if (!columnNameToIndex.ContainsKey(columnName))
                    {
                        DataType dataType = GetDataTypeFromAttributeValue(attributeValue);
                        int index = columnNameToIndex.Count;
                        columnNameToIndex[columnName] = index;
                        columnsDict[index] = new DNColumnData(columnName, index, -1, -1, -1, dataType, "", "",
                                                             firstTableName.Schema, firstTableName.Name) {
                            TypeDetail = GetTypeDetail(attributeValue)
                        };
                    }
                }
            }

            var columns = columnsDict.OrderBy(k => k.Key).Select(k => k.Value).ToList();

            CompactRowBuilder? compactBuilder = query.UseCompactRows && columns.Count > 0
                ? new CompactRowBuilder(columns)
                : null;

            var rows = new List<RowInterface>(raws.Count);
            foreach (var rawRow in raws)
            {
                if (compactBuilder != null)
                {
                    var compactRow = compactBuilder.CreateRow();
                    // Fields are imported in index order and looked up by column name, so an item
                    // lacking an attribute gets null in that column.
                    foreach (var column in columnsDict.OrderBy(k => k.Key))
                    {
                        string? value = rawRow.TryGetValue(column.Value.Name, out var attributeValue)
                            ? AttributeValueToDisplayString(attributeValue)
                            : null;
                        compactRow.ImportField(column.Key, value);
                    }

                    rows.Add(compactRow);
                    continue;
                }

                var fields = new Dictionary<int, FieldDataInterface>();
                foreach (var column in columnsDict.OrderBy(k => k.Key))
                {
                    FieldData fieldData;
                    if (rawRow.TryGetValue(column.Value.Name, out var attributeValue)) {
                        fieldData = new FieldData { Data = AttributeValueToDisplayString(attributeValue) };
                    } else {
                        fieldData = new FieldData { Data = null };
                    }
                    fields[column.Key] = fieldData;
                }

                // Non-compact rows share columnsDict keyed by index, while the returned column
                // list is the same set sorted by index.
                rows.Add(new RowData(fields, columnsDict));
            }

            return Tuple.Create(rows, columns);
        }

        /// <summary>
        /// Returns the DynamoDB type tag of the first member found set, testing in a fixed order; a
        /// null value or one with nothing set counts as S.
        /// </summary>
        private static string GetTypeDetail(AttributeValue av)
        {
            if (av == null) return "S";
            if (av.S != null) return "S";
            if (av.N != null) return "N";
            if (av.B != null) return "B";
            // BOOL is nullable, so comparing with both true and false only tests that it holds a
            // value.
            if (av.BOOL == true || av.BOOL == false) return "BOOL";
            if (av.NULL == true) return "NULL";
            if (av.SS != null) return "SS";
            if (av.NS != null) return "NS";
            if (av.BS != null) return "BS";
            if (av.L != null) return "L";
            if (av.M != null) return "M";
            return "S";
        }

        private static DataType GetDataTypeFromAttributeValue(AttributeValue av)
        {
            string detail = GetTypeDetail(av);
            // Only N, L, M and BOOL get dedicated types; S, B, NULL and the set tags all become
            // strings.
            return detail switch
            {
                "N"    => DataType.MG_number,
                "L"    => DataType.MG_array,
                "M"    => DataType.MG_json,
                "BOOL" => DataType.MG_bool,
                _      => DataType.MG_string
            };
        }

        /// <summary>
        /// Scalars render as their text, sets and lists as bracketed comma lists, binary as Base64,
        /// and maps as braces of key: value pairs, recursing into nested values. A map {a: N 1, b:
        /// L [S x]} renders as { a: 1, b: [x] }, with pairs in the map's enumeration order; NULL or
        /// a value with nothing set gives null.
        /// </summary>
        private static string? AttributeValueToDisplayString(AttributeValue av)
        {
            if (av == null) return null;
            if (av.S != null) return av.S;
            if (av.N != null) return av.N;
            if (av.BOOL == true || av.BOOL == false) return av.BOOL.Value ? "true" : "false";
            if (av.NULL == true) return null;
            if (av.SS != null) return $"[{string.Join(", ", av.SS)}]";
            if (av.NS != null) return $"[{string.Join(", ", av.NS)}]";
            if (av.BS != null) return $"[{string.Join(", ", av.BS.Select(b => Convert.ToBase64String(b.ToArray())))}]";
            if (av.L != null) return $"[{string.Join(", ", av.L.Select(AttributeValueToDisplayString))}]";
            if (av.M != null)
            {
                var pairs = new List<string>();
                foreach (var kvp in av.M)
                {
                    string val = AttributeValueToDisplayString(kvp.Value);
                    pairs.Add($"{kvp.Key}: {val}");
                }
                return $"{{ {string.Join(", ", pairs)} }}";
            }
            if (av.B != null) return Convert.ToBase64String(av.B.ToArray());

            return null;
        }

        /// <summary>
        /// Formats EndTime minus StartTime: above 1000 ms it switches to seconds, so 1500 gives 1.5
        /// s, while exactly 1000 stays 1000 ms.
        /// </summary>
        public string EstimateTime()
        {
            long ms = this.EndTime - this.StartTime;
            if (ms > 1000)
            {
                return String.Format("{0} s", (double)ms / 1000.0);
            }
            else
            {
                return ms.ToString() + " ms";
            }
        }
    }

    internal class DNColumnData : ColumnData
    {
        /// <summary>
        /// Type tag from GetTypeDetail for the value that created the column, S when not set.
        /// </summary>
        public string TypeDetail { get; init; } = "S";

        public DNColumnData(string name, int index, int charset, int typeID, int size, DataType type, string org_name = "", string org_tableOid = "", string org_schema = "", string org_table = "")
            : base(name, index, charset, typeID, size, type, org_name, org_tableOid, org_schema, org_table)
        {
        }
    }
}
