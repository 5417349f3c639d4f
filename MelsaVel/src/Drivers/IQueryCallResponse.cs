namespace MelsaVel.Source.Drivers
{
    /// <summary>
    /// What an HTTP query call of a driver (Cloudflare D1, HTTP ClickHouse, libSQL) answers:
    /// each driver's QueryCallResponseSuccess, QueryCallResponseError or QueryCallResponseEmpty.
    /// </summary>
    public interface IQueryCallResponse
    {
    }
}
