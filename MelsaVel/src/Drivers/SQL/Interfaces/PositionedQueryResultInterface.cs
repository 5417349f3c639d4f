/*
 * Exposes an optional error position; null means no position is reported.
 */
namespace MelsaVel.Source.Drivers.SQL.Interfaces;

public interface PositionedQueryResultInterface
{
    int? ErrorPosition { get; }
}
