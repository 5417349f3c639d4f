// Stands in for Google.Apis.Bigquery.v2's data types (Google.Apis.Bigquery.v2.Data), which no
// registry here serves: the parts of BigQuery's REST resources that the driver reads. A cell's V
// holds the value as the JSON carried it (a string, or for repeated fields and records the nested
// JSON).
using System.Collections.Generic;

namespace Google.Apis.Bigquery.v2.Data
{
    public class TableFieldSchema
    {
        public string Name { get; set; }
        /// <summary>STRING, INTEGER, TIMESTAMP, RECORD, ...</summary>
        public string Type { get; set; }
        /// <summary>NULLABLE, REQUIRED or REPEATED.</summary>
        public string Mode { get; set; }
        /// <summary>The fields of a RECORD.</summary>
        public IList<TableFieldSchema> Fields { get; set; }
    }

    public class TableSchema
    {
        public IList<TableFieldSchema> Fields { get; set; }
    }

    public class TableCell
    {
        public object V { get; set; }
    }

    public class TableRow
    {
        public IList<TableCell> F { get; set; }
    }

    public class DatasetReference
    {
        public string ProjectId { get; set; }
        public string DatasetId { get; set; }
    }
}
