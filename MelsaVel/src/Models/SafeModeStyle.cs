namespace MelsaVel.Source.Models;

/// <summary>
/// The levels of a connection's SafeMode value: Off sends queries silently, a level in between
/// asks for confirmation, and Protected2 also requires the database password.
/// </summary>
public enum SafeModeStyle
{
    Off = 0,
    Warning = 1,
    High = 2,
    Protected2 = 2,
}
