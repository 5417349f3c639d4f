namespace MelsaVel.Source.Drivers.SQL.Protocols
{
    /// <summary>Marks a driver that cannot clone a table; the screens then refuse to offer it.</summary>
    public interface CloneUnsupportedInterface
    {
    }
}
