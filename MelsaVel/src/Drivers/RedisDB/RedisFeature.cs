/*
 * Declares a single Redis feature, SetKeepTtl, which is also the default value 0.
 */
namespace MelsaVel.Source.Drivers.RedisDB;

internal enum RedisFeature
{
    SetKeepTtl
}
