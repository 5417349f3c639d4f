/*
 * Takes a list of query parameters and returns a list of query results.
 */
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Base;

public interface MultipleStatementsInterface
{
    List<QueryResultInterface> ExecuteMultiple(List<QueryParams> queries);
}
