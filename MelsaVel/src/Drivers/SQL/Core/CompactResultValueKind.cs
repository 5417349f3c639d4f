/*
 * Lists eleven result value kinds stored as a byte, with String as 0.
 */
namespace MelsaVel.Source.Drivers.SQL.Core;

internal enum CompactResultValueKind : byte
{
    String,
    Int64,
    UInt64,
    Decimal,
    Double,
    Single,
    Boolean,
    DateTime,
    DateTimeOffset,
    TimeSpan,
    Guid
}
