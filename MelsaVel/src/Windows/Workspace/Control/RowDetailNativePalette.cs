using System.Drawing;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The colours the row detail's native window paints with, resolved from the theme by
    /// RowDetailController.ResolveNativePalette and cached until the theme or fonts change.
    /// </summary>
    internal sealed record RowDetailNativePalette(
        Color Background,
        Color ValueBackground,
        Color Border,
        Color FocusBorder,
        Color Accent,
        Color Text,
        Color SecondaryText,
        Color PlaceholderText,
        Color ActionHover,
        Color ScrollbarBackground,
        Color ScrollbarForeground,
        Color ScrollbarHoverForeground);
}
