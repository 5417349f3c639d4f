/*
 * Lists four column kinds stored as a byte, numbered 0 to 3.
 */
namespace MelsaVel.Source.Drivers.SQL.Core;

internal enum CompactMySqlColumnKind : byte
{
    ValidateUtf8OrHex,
    TrustedAscii,
    Geometry,
    Bit
}
