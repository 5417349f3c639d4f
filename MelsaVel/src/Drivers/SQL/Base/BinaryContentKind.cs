/*
 * Lists four binary content kinds, with Image as the default value 0.
 */
namespace MelsaVel.Source.Drivers.SQL.Base;

internal enum BinaryContentKind
{
    Image,
    Pdf,
    Text,
    Binary
}
