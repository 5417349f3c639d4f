namespace MelsaVel.Source.Drivers.SQL.Protocols
{
    /// <summary>Marks a driver that cannot truncate an item; the screens then refuse to offer it.</summary>
    public interface TruncateUnsupportedInterface
    {
    }
}
