/*
 * Empty reply: a blank body, or a failure with no listed errors.
 */
namespace MelsaVel.Source.Drivers.CloudflareD1;

public struct QueryCallResponseEmpty : IQueryCallResponse
{
    public QueryCallResponseEmpty()
    {
    }
}
