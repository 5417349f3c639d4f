/*
 * Enumerates four connection error kinds, with Unknown last at implicit value 3.
 */
namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    public enum ConnectionErrorStatus
    {
        AuthenticationFailed, InvalidHostName, InvalidHostAndPort, Unknown
    }
}
