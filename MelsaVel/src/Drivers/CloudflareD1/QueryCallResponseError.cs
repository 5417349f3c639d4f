/*
 * Failure reply that carries a status name or joined error messages.
 */
namespace MelsaVel.Source.Drivers.CloudflareD1;

public struct QueryCallResponseError : IQueryCallResponse
{
    public QueryCallResponseError(string error) => Error = error;
    
    public string Error { get; }
}
