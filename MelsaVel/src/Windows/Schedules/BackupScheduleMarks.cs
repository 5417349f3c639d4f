using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Service.Schedules;

namespace MelsaVel.Source.Windows.Schedules;

/// <summary>
/// The marks the schedule screens show for runs and states, named as symbols and drawn with the
/// glyphs of the system's icon font, in a theme brush.
/// </summary>
internal static class BackupScheduleMarks
{
    private const string IconFont = "Segoe MDL2 Assets";

    private static readonly Dictionary<string, string> Glyphs = new()
    {
        ["checkmark.circle.fill"] = "\uE930",
        ["xmark.circle.fill"] = "\uEA39",
        ["minus.circle.fill"] = "\uE738",
        ["exclamationmark.triangle.fill"] = "\uE7BA",
        ["arrow.triangle.2.circlepath"] = "\uE895",
        ["clock"] = "\uE823",
        ["play.fill"] = "\uE768",
        ["stop.fill"] = "\uE71A",
    };

    /// <summary>The symbol and brush key of a run's status.</summary>
    public static (string Symbol, string Brush) Mark(BackupRunStatus status) => BackupRun.Mark(status);

    /// <summary>The symbol as a glyph of the given size whose colour follows the theme brush.</summary>
    public static FrameworkElement Icon(string symbol, double size, string brushKey)
    {
        var text = new TextBlock
        {
            Text = Glyph(symbol),
            FontFamily = new FontFamily(IconFont),
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return text;
    }

    /// <summary>The symbol drawn as an image in the theme brush as it is now.</summary>
    public static ImageSource Image(string symbol, string brushKey)
    {
        var brush = Application.Current?.TryFindResource(brushKey) as Brush ?? Brushes.Gray;
        var text = new FormattedText(Glyph(symbol), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(IconFont), 14, brush, 1.0);
        var drawing = new GeometryDrawing(brush, null, text.BuildGeometry(new Point(0, 0)));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private static string Glyph(string symbol) => Glyphs.TryGetValue(symbol, out var glyph) ? glyph : "\uE783";
}
