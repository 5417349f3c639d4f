/*
 * Builds the WPF pieces of the schedule dialogs and the small controls they share.
 * BackupFormLayout makes headings, two-column rows and trailing controls, and Section puts a group
 * of rows into a BackupFormCard. The card watches each row's Visibility to redraw separators and
 * to collapse itself when it has nothing to show. BackupBoxView clips its content to rounded
 * corners, BackupNestedScroll passes wheel input from a scroller at its limit to the outer
 * content, and BackupSpinner rotates an arc. Colours are resource references, so they follow later
 * changes to those resources.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MelsaVel.Source.Windows.Schedules;

// System Settings-style form layout for the schedule dialogs: a section heading above a grouped card,
// right-aligned trailing controls, and two-line rows.
internal static class BackupFormLayout
{
    /// <summary>
    /// PageInset is the gap below each section, and ControlWidth is the fixed width of every Popup
    /// combo box.
    /// </summary>
    public const double PageInset = 20;
    public const double ControlWidth = 202;
    public const double FieldMinWidth = 60;

    // Headings and titles use the common text brush; subordinate copy uses the secondary text brush.
    public static TextBlock Heading(string title)
    {
        // The 12-unit side margins match the card's 12-unit horizontal padding, so the heading
        // lines up with the row text below it.
        TextBlock heading = new()
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(12, 0, 12, 8),
        };
        // A resource reference rather than a fixed brush, so the colour updates when the resource
        // changes.
        heading.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
        return heading;
    }

    public static TextBlock Footer(string text)
    {
        // Uses the same 12-unit side inset as Heading, so the footer lines up with the card
        // content above it.
        TextBlock footer = new()
        {
            Text = text,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 6, 12, 0),
        };
        footer.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        return footer;
    }

    public static TextBlock Detail(string text)
    {
        TextBlock detail = new()
        {
            Text = text,
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        return detail;
    }

    public static TextBlock Title(string text)
    {
        TextBlock title = new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
        return title;
    }

    /// <summary>
    /// Lays out an optional heading, one card with all the rows, and an optional footer. Rows
    /// listed in noLineAbove join the visible row above them, with no separator and no top padding.
    /// A null title leaves out the heading.
    /// </summary>
    public static StackPanel Section(
        string? title, IEnumerable<FrameworkElement> rows, FrameworkElement? footer = null, IEnumerable<FrameworkElement>? noLineAbove = null)
    {
        StackPanel panel = new() { Margin = new Thickness(0, 0, 0, PageInset) };
        if (title is not null) panel.Children.Add(Heading(title));
        // A null noLineAbove becomes an empty set. Rows are matched by instance, so only the same
        // element objects passed in rows count.
        HashSet<FrameworkElement> cohesiveRows = [.. noLineAbove ?? []];
        BackupFormCard card = new();
        foreach (FrameworkElement row in rows)
            card.Add(row, cohesiveRows.Contains(row));
        panel.Children.Add(card);
        if (footer is not null) panel.Children.Add(footer);
        return panel;
    }

    public static Grid Row(string title, string? detail, FrameworkElement? control) =>
        Row(Title(title), detail is null ? null : Detail(detail), control);

    /// <summary>
    /// Column 0 is star-sized for the labels and column 1 is auto-sized for the control, so the
    /// control sits against the right edge and long titles wrap instead of pushing it off. The
    /// 16-unit right margin keeps a gap between the two.
    /// </summary>
    public static Grid Row(TextBlock title, TextBlock? detail, FrameworkElement? control)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel labels = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        labels.Children.Add(title);
        if (detail is not null) labels.Children.Add(detail);
        grid.Children.Add(labels);

        if (control is not null)
        {
            // This changes the caller's control: any vertical alignment it had is overwritten.
            control.VerticalAlignment = VerticalAlignment.Center;
            // A control with no automation name of its own takes the row title, so assistive tools
            // announce it by the row's label.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(control)))
                AutomationProperties.SetName(control, title.Text);
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        return grid;
    }

    public static CheckBox Switch(Action<bool> changed)
    {
        CheckBox box = new() { HorizontalAlignment = HorizontalAlignment.Right, FocusVisualStyle = null };
        // Click is raised by user input, not by code setting IsChecked, so filling in the switch
        // from code does not call back. An indeterminate (null) state is reported as false.
        box.Click += (_, _) => changed(box.IsChecked ?? false);
        return box;
    }

    public static ComboBox Popup(IEnumerable<string> titles, Action<int> changed)
    {
        ComboBox combo = new()
        {
            Width = ControlWidth,
            Height = 26,
            Padding = new Thickness(5, 2, 5, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foreach (string title in titles) combo.Items.Add(title);
        // SelectionChanged also fires when code sets SelectedIndex, so setting a selection from
        // code calls back too. Clearing the selection reports -1.
        combo.SelectionChanged += (_, _) => changed(combo.SelectedIndex);
        return combo;
    }

    public static Button Button(string title, Action clicked)
    {
        Button button = new()
        {
            Content = title,
            Height = 26,
            MinWidth = 80,
            Padding = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => clicked();
        return button;
    }

    public static TextBlock Unit(string text)
    {
        TextBlock unit = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        unit.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        return unit;
    }

    /// <summary>
    /// Changes each view: it is centred vertically, and every view after the first has its left
    /// margin replaced by spacing while its other margins stay. For example, three views with
    /// spacing 8 get left margins of original, 8 and 8.
    /// </summary>
    public static StackPanel Horizontal(IEnumerable<FrameworkElement> views, double spacing = 8)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        bool first = true;
        foreach (FrameworkElement view in views)
        {
            view.VerticalAlignment = VerticalAlignment.Center;
            if (!first) view.Margin = new Thickness(spacing, view.Margin.Top, view.Margin.Right, view.Margin.Bottom);
            first = false;
            panel.Children.Add(view);
        }
        return panel;
    }

    public static TextBox TextField(double width) =>
        new()
        {
            Width = width,
            Height = 26,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

    // Chrome-free button template: a transparent border around centered content.
    public static ControlTemplate PlainButtonTemplate()
    {
        // The template has no triggers, so there are no hover or pressed visuals. A Transparent
        // background, unlike a null one, keeps the whole area hit-testable.
        ControlTemplate template = new(typeof(System.Windows.Controls.Primitives.ButtonBase));
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// Collapsed removes the element from layout. For a row inside a BackupFormCard this also makes
    /// the card rebuild its separators.
    /// </summary>
    public static void Show(UIElement element, bool shows) =>
        element.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Depth-first search in child order that returns the element itself when it already matches.
    /// It walks the visual tree only, so parts created by a template can be found only after that
    /// template has been applied. Returns null when nothing matches.
    /// </summary>
    public static T? Descendant<T>(DependencyObject? element) where T : DependencyObject
    {
        if (element is null) return null;
        if (element is T match) return match;
        int count = VisualTreeHelper.GetChildrenCount(element);
        for (int index = 0; index < count; index++)
        {
            T? found = Descendant<T>(VisualTreeHelper.GetChild(element, index));
            if (found is not null) return found;
        }
        return null;
    }
}

// A rounded card stacking its rows: separators fall between visible rows, and the card hides itself
// when no row is visible.
internal sealed class BackupFormCard : Border
{
    private const double RowPadding = 7;
    private const double MinimumRowHeight = 40;
    /// <summary>
    /// Gives change notifications for UIElement.Visibility on any row, without the row having to
    /// raise an event of its own.
    /// </summary>
    private static readonly System.ComponentModel.DependencyPropertyDescriptor VisibilityDescriptor =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(VisibilityProperty, typeof(UIElement));
    private readonly StackPanel stack = new();
    /// <summary>
    /// Each row sits in a Slot border that carries the row's separator line, padding and minimum
    /// height. The row itself keeps its own settings.
    /// </summary>
    private readonly List<(Border Slot, FrameworkElement Row, bool JoinsRowAbove)> rows = [];
    /// <summary>
    /// Kept as one delegate instance so that RemoveValueChanged can find and remove the same
    /// handler that was added.
    /// </summary>
    private readonly EventHandler visibilityChanged;

    public BackupFormCard()
    {
        Padding = new Thickness(12, 0, 12, 0);
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        SnapsToDevicePixels = true;
        SetResourceReference(BackgroundProperty, "WindowBackgroundSecondaryBrush");
        SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
        Child = stack;
        visibilityChanged = (_, _) => Update();
        // Loaded can fire more than once, for example after a reparent. Removing the handler
        // before adding it keeps rows added while the card was already loaded from being
        // subscribed twice.
        Loaded += (_, _) =>
        {
            foreach (var (_, row, _) in rows)
            {
                VisibilityDescriptor.RemoveValueChanged(row, visibilityChanged);
                VisibilityDescriptor.AddValueChanged(row, visibilityChanged);
            }
            Update();
        };
        Unloaded += (_, _) =>
        {
            foreach (var (_, row, _) in rows)
                VisibilityDescriptor.RemoveValueChanged(row, visibilityChanged);
        };
    }

    public void Add(FrameworkElement row, bool joinsRowAbove)
    {
        Border slot = new() { Child = row, SnapsToDevicePixels = true };
        slot.SetResourceReference(BorderBrushProperty, "AppSeparatorBrush");
        rows.Add((slot, row, joinsRowAbove));
        stack.Children.Add(slot);
        // The handler is attached only while the card is loaded and removed when it unloads, so
        // the descriptor does not keep closed cards alive.
        if (IsLoaded) VisibilityDescriptor.AddValueChanged(row, visibilityChanged);
        Update();
    }

    /// <summary>
    /// Walks the rows in order and restyles only the visible ones. For example, with A visible, B
    /// visible and joining above, C collapsed and D visible: A gets no line, 7/7 padding and height
    /// 40. B gets no line, 0/7 padding and height 33. C's slot collapses. D gets a 1-unit top line
    /// and 7/7 padding.
    /// </summary>
    private void Update()
    {
        bool previousVisible = false;
        foreach (var (slot, row, joinsRowAbove) in rows)
        {
            bool visible = row.Visibility == Visibility.Visible;
            // The slot collapses with its row, so the padding of a hidden row leaves no empty gap.
            slot.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible) continue;

            // A joining row that has no visible row above it is styled like an ordinary first row.
            bool cohesive = joinsRowAbove && previousVisible;
            slot.BorderThickness = new Thickness(0, previousVisible && !cohesive ? 1 : 0, 0, 0);
            slot.Padding = new Thickness(0, cohesive ? 0 : RowPadding, 0, RowPadding);
            slot.MinHeight = cohesive ? 33 : MinimumRowHeight;
            previousVisible = true;
        }
        // If no row is visible, previousVisible stays false and the whole card collapses.
        Visibility = previousVisible ? Visibility.Visible : Visibility.Collapsed;
    }
}

// A bordered box with rounded corners; its content is clipped to the corner curve.
internal sealed class BackupBoxView : Border
{
    public const double Radius = 6;

    public BackupBoxView(FrameworkElement content)
    {
        CornerRadius = new CornerRadius(Radius);
        BorderThickness = new Thickness(1);
        SnapsToDevicePixels = true;
        SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
        Child = content;
        // The clip is rebuilt at every size change. Its corner radius is one less than the
        // border's, so 6 becomes 5, which keeps the corners inside the 1-unit border line. Any
        // clip already on the content is replaced.
        content.SizeChanged += (_, args) =>
            content.Clip = new RectangleGeometry(new Rect(args.NewSize), Radius - 1, Radius - 1);
    }
}

/// <summary>
/// Lets a scrollable element sit inside another scrolling area without catching wheel input it
/// can't use.
/// </summary>
internal static class BackupNestedScroll
{
    // Once the inner scroller can't move further in the wheel's direction, hand the wheel to the parent.
    public static void Attach(UIElement element) =>
        element.PreviewMouseWheel += (_, args) =>
        {
            // Does nothing if the event is already handled, if no ScrollViewer is found in the
            // element or below it, or if that viewer can still move.
            if (args.Handled || BackupFormLayout.Descendant<ScrollViewer>(element) is not { } viewer || CanScroll(viewer, args.Delta))
                return;
            // Marking the event handled stops the inner viewer from taking it. A new MouseWheel
            // event with the same delta is then raised on the visual parent and bubbles up to an
            // outer scroller. If there is no UIElement parent, the wheel is handled and not passed
            // on.
            args.Handled = true;
            if (VisualTreeHelper.GetParent(element) is UIElement parent)
                parent.RaiseEvent(new MouseWheelEventArgs(args.MouseDevice, args.Timestamp, args.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = element,
                });
        };

    /// <summary>
    /// A positive delta scrolls up and needs room above, and a negative delta needs room below. A
    /// zero delta counts as scrollable when there is any content to scroll. The 0.5 tolerance
    /// absorbs fractional offsets: with ScrollableHeight 200 and offset 199.7, a downward wheel
    /// fails 199.7 &lt; 199.5 and goes to the parent.
    /// </summary>
    private static bool CanScroll(ScrollViewer viewer, int delta) => delta > 0
        ? viewer.VerticalOffset > 0.5
        : delta < 0 ? viewer.VerticalOffset < viewer.ScrollableHeight - 0.5 : viewer.ScrollableHeight > 0.5;
}

// In-place progress mark: a rotating arc drawn in the secondary text brush.
internal sealed class BackupSpinner : Canvas
{
    private readonly RotateTransform rotation = new();

    public BackupSpinner(double size = 14)
    {
        Width = Height = size;
        // Stretch.Uniform scales the path geometry to fill the requested size.
        Path arc = new()
        {
            Data = Geometry.Parse("M 7,1 A 6,6 0 1 1 1,7"),
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform,
            Width = size,
            Height = size,
        };
        arc.SetResourceReference(Shape.StrokeProperty, "SecondaryTextBrush");
        Children.Add(arc);
        // The transform origin is the centre, so the arc turns in place instead of around its
        // top-left corner.
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = rotation;
    }

    // Linear full turn, repeated until stopped.
    public void Start()
    {
        // Calling Start again replaces the running animation, so the turn starts over from 0.
        DoubleAnimation animation = new(0, 360, new Duration(TimeSpan.FromSeconds(0.9)))
        { RepeatBehavior = RepeatBehavior.Forever };
        rotation.BeginAnimation(RotateTransform.AngleProperty, animation);
    }

    /// <summary>
    /// Passing null removes the animation, and the angle goes back to its base value of 0.
    /// </summary>
    public void Stop() => rotation.BeginAnimation(RotateTransform.AngleProperty, null);
}
