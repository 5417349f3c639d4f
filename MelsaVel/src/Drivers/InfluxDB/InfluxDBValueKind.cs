/*
 * Lists four kinds of InfluxDB value, with String as the default 0.
 */
namespace MelsaVel.Source.Drivers.InfluxDB;

internal enum InfluxDBValueKind
{
    String,
    Number,
    Bool,
    Nested
}
