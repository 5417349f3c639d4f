using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    public delegate void ResultDelegate(bool finished, QueryResultInterface res);

    public interface QueryResultInterface
    {
        int Status { get; }
        String Message { get; }
        int RecordsAffected { get; }
        /// <summary>
        /// StartTime and EndTime are settable, unlike Status and Message, so callers can stamp the
        /// timing themselves.
        /// </summary>
        long StartTime { get; set; }
        long EndTime { get; set; }
        String EstimateTime();
        List<RowInterface> Rows { get; set; }
        List<ColumnInterface> Columns { get; }
    }
}
