using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// A result with no rows and no columns: only a status (0 is success) and a message.
    /// </summary>
    public class EmptyQueryResult : QueryResultInterface
    {
        public int Status { get; set; }
        public string Message { get; set; } = "";
        public int RecordsAffected => 0;
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public string EstimateTime() => "";
        public List<RowInterface> Rows { get; set; } = new List<RowInterface>();
        public List<ColumnInterface> Columns { get; } = new List<ColumnInterface>();
    }
}
