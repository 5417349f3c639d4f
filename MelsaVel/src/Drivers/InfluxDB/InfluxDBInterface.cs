/*
 * Declares five error kinds with Unknown as the default 0, and four TLS modes with Disabled as 0.
 */
namespace MelsaVel.Source.Drivers.InfluxDB;

internal enum IXErrorKind
{
    Unknown,
    InvalidHostName,
    InvalidSSL,
    AuthenticationFailed,
    NotExistingDatabase
}
internal enum InfluxDBTLSMode
{
    Disabled,
    SystemCA,
    CustomCA,
    AllowInvalidCertificates
}
