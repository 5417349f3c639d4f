/*
 * Groups AWS failures into five kinds, with Signing as the default value 0.
 */
namespace MelsaVel.Source.Drivers.Athena;

internal enum AwsErrorKind
{
    Signing,
    Credentials,
    Service,
    Transport,
    Cancelled
}
