/*
 * Holds the three progress-bar style IDs, and maps any unknown ID to the wave style before
 * classifying it.
 */
namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// Presentation authority for the global progress-bar style setting.
/// </summary>
internal static class ProgressBarStyleIDs
{
    public const int Line = 0;
    public const int EnergySquareWave = 1;
    public const int EnergySquareBurst = 2;
    public const int Default = EnergySquareWave;

    /// <summary>
    /// Any value outside 0 to 2 becomes Default, so 5 or -1 yields 1.
    /// </summary>
    public static int Normalize(int style) =>
        style is Line or EnergySquareWave or EnergySquareBurst ? style : Default;

    public static bool IsEnergySquare(int style)
    {
        style = Normalize(style);
        return style is EnergySquareWave or EnergySquareBurst;
    }

    public static bool IsWave(int style) => Normalize(style) == EnergySquareWave;
}
