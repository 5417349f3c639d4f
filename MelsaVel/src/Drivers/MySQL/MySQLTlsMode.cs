/*
 * Lists five MySQL TLS modes, and Preferred is first, so it is the default.
 */
namespace MelsaVel.Source.Drivers.MySQL;

internal enum MySQLTlsMode
{
    Preferred,
    Disabled,
    Required,
    VerifyCA,
    VerifyIdentity
}
