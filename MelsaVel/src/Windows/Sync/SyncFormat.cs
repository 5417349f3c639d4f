/*
 * Shared display helpers for the sync windows. They hold the set of system database names hidden
 * from lists and theme brushes looked up in application resources with fixed fallbacks. Icons are
 * either taken from resources or drawn as outlines from a resource geometry.
 */
using System.Collections.Generic;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using DrawingImage = System.Windows.Media.DrawingImage;
using DrawingGroup = System.Windows.Media.DrawingGroup;
using GeometryDrawing = System.Windows.Media.GeometryDrawing;
using RectangleGeometry = System.Windows.Media.RectangleGeometry;
using Geometry = System.Windows.Media.Geometry;

namespace MelsaVel.Source.Windows.Sync {

internal static class SyncHiddenDatabases {
    /// <summary>
    /// Built with the default comparer, so names must match exactly, including case.
    /// </summary>
    public static readonly HashSet<string> Names = ["mysql", "sys", "performance_schema", "information_schema", "template0", "template1"];
}

internal static class SyncColors {
    public static Brush Text => Find("CommonTextBrush", Brushes.Black);
    public static Brush Secondary => Find("SecondaryTextBrush", Brushes.Gray);
    public static Brush Green => Find("NoticeSuccessColorBrush", Brushes.SeaGreen);
    public static Brush Orange => Find("NoticeWarningColorBrush", Brushes.DarkOrange);
    public static Brush Red => Find("NoticeErrorColorBrush", Brushes.IndianRed);

    /// <summary>
    /// Returns the fallback when there is no current application, the key is missing, or the
    /// resource is not a Brush.
    /// </summary>
    public static Brush Find(string key, Brush fallback) {
        return Application.Current?.TryFindResource(key) as Brush ?? fallback;
    }

    /// <summary>
    /// Returns null in the same cases, so callers must accept a missing image.
    /// </summary>
    public static System.Windows.Media.ImageSource Image(string key) {
        return Application.Current?.TryFindResource(key) as System.Windows.Media.ImageSource;
    }

    public static System.Windows.Media.ImageSource Database => Image("TemplateDatabaseIcon");
    public static System.Windows.Media.ImageSource Schema => Image("CompletionSchemaIcon");

    public static System.Windows.Media.ImageSource Folder() => Outline("SourceFolderIconGeometry", 18, Find("ConnectionTreeDropIndicatorBrush", Brushes.DodgerBlue));

    private static System.Windows.Media.ImageSource Outline(string key, double viewport, Brush brush) {
        // Without the geometry resource there is no image, and Folder() returns null.
        if (Application.Current?.TryFindResource(key) is not Geometry geometry) {
            return null;
        }
        // CloneCurrentValue gives the pen its own copy of the resource brush with its current
        // value.
        var pen = new System.Windows.Media.Pen(brush.CloneCurrentValue(), 1.2) {
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round
        };
        // The transparent square fixes the drawing's bounds to viewport by viewport. The outline
        // therefore keeps its position within the full 18-unit box instead of being cropped to the
        // geometry's own bounds.
        var image = new DrawingImage(new DrawingGroup {
            Children = {
                new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new System.Windows.Rect(0, 0, viewport, viewport))),
                new GeometryDrawing(null, pen, geometry)
            }
        });
        // Freezing makes the image immutable so it can be shared by every row that uses it.
        image.Freeze();
        return image;
    }
}
}
