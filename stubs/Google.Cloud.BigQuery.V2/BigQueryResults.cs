// Stands in for Google.Cloud.BigQuery.V2's BigQueryResults, BigQueryRow, BigQueryDataset and
// BigQueryParameter, which no registry here serves: what the BigQuery driver reads. A row gives its
// raw cells (RawRow) and, by index, the typed value: a TIMESTAMP as a UTC DateTime, a repeated field
// as an array, a record as a dictionary by field name, anything else as its text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Google.Apis.Bigquery.v2.Data;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.BigQuery.V2
{
    public sealed class BigQueryResults : IEnumerable<BigQueryRow>
    {
        private readonly List<TableRow> rows;

        internal BigQueryResults(TableSchema schema, List<TableRow> rows, ulong? totalRows, long? numDmlAffectedRows)
        {
            Schema = schema;
            this.rows = rows;
            TotalRows = totalRows;
            NumDmlAffectedRows = numDmlAffectedRows;
        }

        public TableSchema Schema { get; }

        /// <summary>Rows in the result; null when the statement returned no result set.</summary>
        public ulong? TotalRows { get; }

        /// <summary>Rows changed by a DML statement; null for other statements.</summary>
        public long? NumDmlAffectedRows { get; }

        public IEnumerator<BigQueryRow> GetEnumerator() => rows.Select(row => new BigQueryRow(Schema, row)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BigQueryRow
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        internal BigQueryRow(TableSchema schema, TableRow rawRow)
        {
            Schema = schema;
            RawRow = rawRow;
        }

        public TableSchema Schema { get; }

        public TableRow RawRow { get; }

        public object this[int index] => Typed(RawRow.F[index].V, Schema.Fields[index], false);

        private static object Typed(object raw, TableFieldSchema field, bool element)
        {
            if (raw is JValue value) raw = value.Value;
            if (raw == null) return null;
            if (!element && field.Mode == "REPEATED")
            {
                return ((JArray)raw).Select(item => Typed(item["v"], field, true)).ToArray();
            }
            if (field.Type == "RECORD" || field.Type == "STRUCT")
            {
                var cells = (JArray)((JObject)raw)["f"];
                var record = new Dictionary<string, object>();
                for (int i = 0; i < field.Fields.Count; i++) record[field.Fields[i].Name] = Typed(cells[i]["v"], field.Fields[i], false);
                return record;
            }
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (field.Type == "TIMESTAMP")
            {
                // Asked for as int64 microseconds; a floating-point text is seconds.
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long micros))
                    return UnixEpoch.AddTicks(micros * 10);
                return UnixEpoch.AddTicks((long)(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
            }
            return text;
        }
    }

    public sealed class BigQueryDataset
    {
        internal BigQueryDataset(DatasetReference reference)
        {
            Reference = reference;
        }

        public DatasetReference Reference { get; }
    }

    /// <summary>A query parameter; the driver passes none.</summary>
    public sealed class BigQueryParameter
    {
    }
}
