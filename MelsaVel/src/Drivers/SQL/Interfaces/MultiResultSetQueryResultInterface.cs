/*
 * Exposes the index of the result set that a query result belongs to.
 */
namespace MelsaVel.Source.Drivers.SQL.Interfaces;

public interface MultiResultSetQueryResultInterface
{
    int ResultSetIndex { get; }
}
