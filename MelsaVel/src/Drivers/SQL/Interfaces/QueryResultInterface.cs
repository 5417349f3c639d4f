/*
 * Defines a query result: a status code, message, affected-record count, settable start and end
 * times, rows and columns, plus the ResultDelegate that hands a result to a callback together with
 * a finished flag.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    public delegate void ResultDelegate(bool finished, QueryResultInterface res);

    public interface QueryResultInterface
    {
        /// <summary>
        /// StatusSuccess and Success hold the same value; StatusError matches STATUS.ERROR.
        /// </summary>
        const int StatusSuccess = QueryStatus.Success;
        const int Success = QueryStatus.Success;
        const int StatusError = QueryStatus.Error;

        /// <summary>
        /// The nested class gives the same two codes again under the names OK and ERROR.
        /// </summary>
        static class STATUS
        {
            public const int OK = QueryStatus.Success;
            public const int ERROR = QueryStatus.Error;
        }

        int Status { get; }
        String Message { get; }
        int RecordsAffected { get; }
        long StartTime { get; set; }
        long EndTime { get; set; }
        String EstimateTime();
        List<RowInterface> Rows { get; set; }
        List<ColumnInterface> Columns { get; }
    }
}
