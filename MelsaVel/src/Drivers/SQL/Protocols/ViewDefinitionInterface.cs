/*
 * Separate capability: a driver that implements it builds, as a string, the query for a view's
 * definition from an SQLItem.
 */
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Drivers.SQL.Protocols
{
    public interface ViewDefinitionInterface
    {
        string ViewDefinitionQuery(SQLItem item);
    }
}
