/*
 * Successful reply holding the first statement's rows, as value lists, and its column names, plus
 * an error text that is usually null.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.CloudflareD1;

public struct QueryCallResponseSuccess : IQueryCallResponse
{
    public QueryCallResponseSuccess(List<List<ICLValue>> rows,List<string> columns,string error)
    {
        Rows = rows;
        Columns = columns;
        Error = error;
    }
    
    public List<List<ICLValue>> Rows { get; }
    public List<string> Columns { get; }

    public string Error { get; }
}
