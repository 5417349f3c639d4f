/*
 * Defines how a driver handles table checks: a support level, listing checks over a connection,
 * and building add and drop query strings for a row.
 */
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Base;

public interface CheckInterface
{
    SQLCheckSupport CheckSupport { get; }
    List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item);
    string AlterTableInsertCheckQuery(SQLItem item, RowInterface row);
    string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row);
}
/// <summary>
/// Unsupported is 0, so an unset support level means no support.
/// </summary>
public enum SQLCheckSupport
{
    Unsupported,
    ReadOnly,
    Editable
}
