/*
 * A memberless value type that satisfies IQueryCallResponse without carrying any data.
 */
namespace MelsaVel.Source.Drivers.HTTPClickHouse
{
    public struct QueryCallResponseEmpty : IQueryCallResponse
    {
    }
}
