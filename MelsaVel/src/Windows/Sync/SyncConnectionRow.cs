/*
 * Shows the connection picked on one side of a sync, or a folder, as a bordered, clickable box,
 * and raises Pressed when it is clicked or activated with Space or Return. The constructor builds
 * the whole layout in code as a three-column grid: the icon, a text stack of name plus tag over a
 * detail line, and the chevron and spinner, which share the last column. Show and ShowFolder swap
 * the displayed content, set the accessible name to the shown name and control the spinner. The
 * constructor ends with Show(null, false), so a new row starts out showing the placeholder text.
 */
namespace MelsaVel.Source.Windows.Sync;

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Models;
using Service.Sync;

/// <summary>
/// A connection picker rendered as a colored square: connection logo, name, colored tag and
/// detail subline - or a placeholder while nothing is picked. Clicking it opens the picker; a
/// spinner replaces the chevron while a connection is being made.
/// </summary>
internal sealed class SyncConnectionRow : UserControl
{
    /// <summary>Shown while nothing is picked.</summary>
    public string Placeholder { get; set; } = Localizer.Localized("Sync_choose_connection_placeholder");

    /// <summary>
    /// Raised on a left-button release or on Space/Return while the control is enabled.
    /// </summary>
    public Action? Pressed { get; set; }

    private readonly Border box = new();
    private readonly Image icon = new();
    private readonly TextBlock name = new();
    private readonly Border tag = new();
    private readonly TextBlock tagText = new();
    private readonly TextBlock detail = new();
    private readonly TextBlock chevron = new();
    private readonly Canvas spinner = new();
    private readonly RotateTransform spinnerRotation = new();

    public SyncConnectionRow()
    {
        Focusable = true;
        FocusVisualStyle = null;
        box.CornerRadius = new CornerRadius(8);
        box.BorderThickness = new Thickness(1);
        // Resource references keep the colors tied to the current theme resources.
        box.SetResourceReference(BackgroundProperty, "ControlBackgroundColorBrush");
        box.SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
        box.Padding = new Thickness(8, 4, 10, 4);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        icon.Width = 25;
        icon.Height = 25;
        icon.Margin = new Thickness(0, 0, 8, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var headerDock = new DockPanel { LastChildFill = true };
        tag.Margin = new Thickness(6, 0, 0, 0);
        tag.Padding = new Thickness(5, 0, 5, 0);
        tag.CornerRadius = new CornerRadius(4);
        tag.VerticalAlignment = VerticalAlignment.Center;
        tag.Child = tagText;
        DockPanel.SetDock(tag, Dock.Right);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.FontSize = 12;
        headerDock.Children.Add(tag);
        headerDock.Children.Add(name);
        detail.FontSize = 11;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        textStack.Children.Add(headerDock);
        textStack.Children.Add(detail);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        chevron.FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
        chevron.Text = "\uE70D";
        chevron.FontSize = 11;
        chevron.VerticalAlignment = VerticalAlignment.Center;
        chevron.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        // Chevron and spinner share column 2, and ShowSpinner keeps exactly one of them visible.
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);

        spinner.Width = 14;
        spinner.Height = 14;
        spinner.VerticalAlignment = VerticalAlignment.Center;
        var spinnerArc = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M 7,1 A 6,6 0 1 1 1,7"),
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        spinnerArc.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "SecondaryTextBrush");
        spinner.Children.Add(spinnerArc);
        // Rotates around the center of the 14×14 canvas, so the spinner turns in place.
        spinner.RenderTransformOrigin = new Point(0.5, 0.5);
        spinner.RenderTransform = spinnerRotation;
        spinner.Visibility = Visibility.Collapsed;
        Grid.SetColumn(spinner, 2);
        grid.Children.Add(spinner);

        box.Child = grid;
        Content = box;
        Cursor = Cursors.Hand;
        MouseLeftButtonUp += (_, _) =>
        {
            if (!IsEnabled) return;
            // Takes keyboard focus on click, so Space or Return works afterwards.
            Focus();
            Pressed?.Invoke();
        };
        KeyDown += (_, args) =>
        {
            if (!IsEnabled || args.Key is not (Key.Space or Key.Return)) return;
            args.Handled = true;
            Pressed?.Invoke();
        };
        // A disabled row is drawn at half opacity; the handlers above also ignore input while it
        // is disabled.
        IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.5;
        Show(null, false);
    }

    public void Show(Connection? model, bool isConnecting)
    {
        if (model != null)
        {
            // Name color switches between normal text for a connection and secondary text for the
            // placeholder.
            name.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            name.Text = model.Name;
            SetIcon(model.LogoPath);
            ShowTag(model);
            detail.Text = model.Detail;
            detail.Visibility = Visibility.Visible;
        }
        else
        {
            name.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            name.Text = Placeholder;
            icon.Source = null;
            icon.Visibility = Visibility.Collapsed;
            tag.Visibility = Visibility.Collapsed;
            detail.Text = "";
            detail.Visibility = Visibility.Collapsed;
        }

        // Screen readers get the same text as the visible name: the connection name or the
        // placeholder.
        AutomationProperties.SetName(this, name.Text);
        ShowSpinner(isConnecting);
    }

    /// <summary>Shows a folder instead of a connection: the same square, with the folder icon
    /// and the folder path as its subline.</summary>
    public void ShowFolder(string folder)
    {
        name.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
        // Trailing separators are trimmed so a path ending in a slash still gives its last folder
        // name. If nothing is left, for example with "/", GetFileName returns an empty string and
        // the full path is shown instead.
        var trimmed = folder.TrimEnd('\\', '/');
        name.Text = System.IO.Path.GetFileName(trimmed).Length > 0 ? System.IO.Path.GetFileName(trimmed) : folder;
        icon.Source = SyncColors.Folder();
        icon.Visibility = Visibility.Visible;
        tag.Visibility = Visibility.Collapsed;
        detail.Text = SyncDumpFile.DisplayPath(folder);
        detail.Visibility = Visibility.Visible;
        AutomationProperties.SetName(this, name.Text);
        ShowSpinner(false);
    }

    private void SetIcon(string path)
    {
        try
        {
            // A path starting with "/" becomes an application pack URI; any other path must
            // already be an absolute URI.
            var source = path.StartsWith("/", StringComparison.Ordinal) ? "pack://application:,,," + path : path;
            icon.Source = string.IsNullOrEmpty(path) ? null : new System.Windows.Media.Imaging.BitmapImage(new Uri(source, UriKind.Absolute));
        }
        catch
        {
            // An invalid URI or an image that fails to load leaves the row without an icon rather
            // than throwing.
            icon.Source = null;
        }

        icon.Visibility = icon.Source == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowTag(Connection model)
    {
        // With no tag text the badge is hidden, and its old colors are left unchanged.
        if (string.IsNullOrEmpty(model.Tag))
        {
            tag.Visibility = Visibility.Collapsed;
            return;
        }

        tag.Background = model.ConnectionTagBackground;
        tagText.Foreground = model.TagColor;
        tagText.Text = model.Tag;
        tag.Visibility = Visibility.Visible;
    }

    private void ShowSpinner(bool shows)
    {
        chevron.Visibility = shows ? Visibility.Collapsed : Visibility.Visible;
        spinner.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
        if (shows)
        {
            // Turns the spinner once every 0.9 seconds, forever; starting it again replaces the
            // running animation.
            var rotation = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever };
            spinnerRotation.BeginAnimation(RotateTransform.AngleProperty, rotation);
        }
        else
        {
            // Passing null removes the animation, so the angle returns to its base value.
            spinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
