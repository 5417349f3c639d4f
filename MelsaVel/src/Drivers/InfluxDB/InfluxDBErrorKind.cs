/*
 * Classifies InfluxDB failures into nine kinds, numbered 0 to 8 in declaration order.
 */
namespace MelsaVel.Source.Drivers.InfluxDB;

internal enum InfluxDBErrorKind
{
    InvalidEndpoint,
    InvalidCACertificate,
    TLSValidationFailed,
    InvalidResponse,
    Http,
    InvalidJSON,
    Network,
    TLS,
    Cancelled
}
