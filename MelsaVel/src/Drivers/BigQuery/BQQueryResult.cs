/*
 * Converts a BigQueryResults set into the program's query result: a status, a DML affected-row
 * count, columns built from the result schema, and rows whose cells are all strings. GetColumns
 * numbers each column by its schema position, and the constructor keys the columns by that number,
 * which GetRows uses to pick the matching raw field in each row. Every cell passes through
 * ReadValue, which turns the raw value into a JToken, expanding repeated fields and records
 * recursively, before being flattened to text or null. When QueryParams asks for compact rows,
 * cells are written into a CompactRowBuilder row instead of a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Google;
using Google.Cloud.BigQuery.V2;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.BigQuery
{
    internal class BQQueryResult : QueryResultInterface
    {
        public int Status { get; set; }
        public int RecordsAffected { get; set; }
        public string Message { get; set; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }

        public string EstimateTime()
        {
            // The difference is shown as milliseconds: 1500 gives "1.5 s" in the current culture's
            // number format, while 1000 stays "1000 ms".
            var elapsedTime = EndTime - StartTime;
            if (elapsedTime > 1000)
            {
                return string.Format("{0} s", elapsedTime / 1000.0);
            }
            return elapsedTime.ToString() + " ms";
        }

        public BQQueryResult(BigQueryResults res, string message, QueryParams query)
        {
            Status = GetStatus(res);
            Message = message;
            RecordsAffected = GetAffectedRows(res);
            Columns = GetColumns(res, query);
            // The keys match field positions in each row because GetColumns sets Index to the
            // schema position i.
            var colDict = new Dictionary<int, ColumnInterface>();
            foreach (var col in Columns)
            {
                colDict[col.Index] = col;
            }
            Rows = GetRows(res, colDict, query.UseCompactRows);
        }

        public static int GetStatus(BigQueryResults res)
        {
            // 0 when a result set is present and 1 when it is null.
            return res != null ? 0 : 1;
        }

        public static int GetAffectedRows(BigQueryResults res)
        {
            // A null result or a missing DML count gives 0.
            return (int)(res?.NumDmlAffectedRows ?? 0);
        }

        private static List<ColumnInterface> GetColumns(BigQueryResults res, QueryParams query)
        {
            var listCols = new List<ColumnInterface>();

            if (res is null) return listCols;
            // With no TotalRows no columns are built, and GetRows likewise returns no rows.
            if (res.TotalRows == null) return listCols;

            // Every column is given the same guessed table schema and name.
            QueryItem tableName = query.GuessTableName();
            for (int i = 0; i < res.Schema.Fields.Count; i++)
            {
                var vitem = res.Schema.Fields[i];
                string name = vitem.Name;
                DataType type = DataTypeHelper.BQTypeStr(vitem.Type);
                ColumnInterface column = new ColumnData(name, i, -1, 35, 0, type, "", "", tableName.Schema, tableName.Name);
                listCols.Add(column);
            }

            return listCols;
        }

        public static List<RowInterface> GetRows(BigQueryResults res, Dictionary<int, ColumnInterface> columns, bool useCompactRows = false)
        {
            var list = new List<RowInterface>();
            if (res is null) return list;
            if (res.TotalRows == null) return list;

            // A compact builder is used only when requested and when there is at least one column;
            // it receives the columns in Index order.
            var compactRows = useCompactRows && columns.Count > 0
                ? new CompactRowBuilder(columns.Values.OrderBy(column => column.Index).ToList())
                : null;

            foreach (var row in res)
            {
                var compactData = compactRows?.CreateRow();
                var dict = compactData == null ? new Dictionary<int, FieldDataInterface>() : null;
                foreach (var pair in columns)
                {
                    var schema = row.Schema.Fields[pair.Key];
                    // The typed row value is read only for fields that contain a Timestamp; every
                    // other cell is read from the raw Json alone.
                    object typed = HasTimestamp(schema) ? row[pair.Key] : null;
                    JToken value = ReadValue(row.RawRow.F[pair.Key].V, schema, typed);
                    // A string JToken becomes its bare text and anything else becomes compact
                    // Json. For example, STRING abc gives abc, INT64 42 gives 42, a record gives
                    // {"a":1}, and a Json null gives a null cell.
                    string data = value.Type == JTokenType.Null
                        ? null
                        : value.Type == JTokenType.String
                            ? value.Value<string>()
                            : value.ToString(Newtonsoft.Json.Formatting.None);
                    if (compactData != null)
                        compactData.ImportField(pair.Key, data);
                    else
                        dict[pair.Key] = new FieldData { Data = data };
                }
                RowInterface r = compactData != null
                    ? compactData
                    : new RowData(dict, columns);
                list.Add(r);
            }
            return list;
        }

        // Whether the field, or any field nested in it, is a Timestamp; such a
        // value is read from the typed row as a DateTime.
        private static bool HasTimestamp(Google.Apis.Bigquery.v2.Data.TableFieldSchema schema)
        {
            // Recurses through nested record fields, so a Timestamp at any depth counts.
            if (schema.Type == "TIMESTAMP")
            {
                return true;
            }
            var fields = schema.Fields;
            return fields != null && fields.Any(HasTimestamp);
        }

        // Converts a raw cell into a JToken, expanding repeated fields and records.
        private static JToken ReadValue(object raw, Google.Apis.Bigquery.v2.Data.TableFieldSchema schema, object typed,
                                        bool arrayElement = false)
        {
            // Unwraps a JValue to its content, so both a C# null and a Json null give a Json null.
            if (raw is JValue json) raw = json.Value;
            if (raw == null) return JValue.CreateNull();

            // Elements of a repeated field share its schema, which is still marked REPEATED, so
            // arrayElement stops each element from being expanded again. Each raw item is an
            // object whose "v" holds the value, and the typed array element is matched by
            // position.
            if (!arrayElement && schema.Mode == "REPEATED")
            {
                var list = new JArray();
                var values = typed as Array;
                var items = (JArray)raw;
                for (int i = 0; i < items.Count; i++)
                {
                    list.Add(ReadValue(items[i]["v"], schema, values?.GetValue(i), true));
                }
                return list;
            }
            if (schema.Type == "RECORD" || schema.Type == "STRUCT")
            {
                var record = new JObject();
                // Raw records hold their values under "f" in the same order as schema.Fields,
                // while the typed record is matched by field name.
                var fields = (JArray)((JObject)raw)["f"];
                var typedRecord = typed as Dictionary<string, object>;
                for (int i = 0; i < schema.Fields.Count; i++)
                {
                    var field = schema.Fields[i];
                    object typedField = null;
                    typedRecord?.TryGetValue(field.Name, out typedField);
                    record[field.Name] = ReadValue(fields[i]["v"], field, typedField);
                }
                return record;
            }
            // Timestamps use the typed DateTime with six fractional digits and the invariant
            // culture. When no DateTime is available, the value falls through to the raw text.
            if (schema.Type == "TIMESTAMP" && typed is DateTime timestamp)
            {
                return new JValue(timestamp.ToString("yyyy-MM-dd HH:mm:ss.ffffff'Z'",
                                                     CultureInfo.InvariantCulture));
            }

            string text = (string)raw;
            switch (schema.Type)
            {
                case "BOOL":
                case "BOOLEAN":
                    // bool.Parse accepts "true" and "false" in any letter case.
                    return new JValue(bool.Parse(text));
                case "INTEGER":
                case "FLOAT64":
                case "NUMERIC":
                case "INT64":
                case "FLOAT":
                case "BIGNUMERIC":
                    // Numbers are kept as raw Json so their digits are written exactly as
                    // received, with no rounding through double. NaN and the infinities are not
                    // valid Json numbers, so they are stored as strings.
                    return text == "NaN" || text == "Infinity" || text == "-Infinity"
                        ? new JValue(text)  // an invalid RawJson fails the whole query
                        : new JRaw(text);
                default:  // STRING, TIMESTAMP, DATE, DATETIME, TIME, BYTES, JSON, geography
                    return new JValue(text);
            }
        }
    }

    public static class BQExtension
    {
        public static string ErrorMessage(this GoogleApiException ex)
        {
            // Without a structured error, the exception message, or "", is returned.
            if (ex.Error is null)
            {
                return ex.Message ?? "";
            }

            List<string> messages = new();
            // Messages keep their first-seen order and duplicates are dropped, so an empty Errors
            // list gives "".
            foreach (var err in ex.Error.Errors)
            {
                string mes = err.Message;
                if (!messages.Contains(mes))
                {
                    messages.Add(mes);
                }
            }
            return string.Join("\n", messages);
        }
    }
}
