/*
 * Shows documents as a vertical, virtualized list of cards, each a recycled list item that holds a
 * JSON text editor, a folding gutter and an ordinal label. The list passes each data model to a
 * card through Attach when a container is prepared and takes it back through Detach when the
 * container is cleared, so a card's Model changes as containers are recycled. Mouse-wheel input is
 * queued and applied once per render pass: the card under the pointer scrolls its own editor
 * first, and whatever distance the editor cannot use scrolls the outer list. Each card sizes its
 * editor to the document height up to a fixed cap, and covers the editor with a loading or
 * unavailable message while the editor's deferred layout is busy or has failed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

/// <summary>
/// List of document cards whose containers are always DocumentCardItem instances sharing one
/// MongoJsonView owner.
/// </summary>
internal sealed class DocumentCardList : ListBox
{
    private readonly MongoJsonView owner;
    /// <summary>
    /// Wheel notches waiting for ApplyWheel, each with the card under the pointer (or null), the
    /// model that card showed at that moment, and the scroll distance.
    /// </summary>
    private readonly List<(DocumentCardItem card, DocumentCardModel? model, double distance)> wheel = new();

    internal DocumentCardList(MongoJsonView owner)
    {
        this.owner = owner;
        SelectionMode = SelectionMode.Single;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        // The top padding reaches the ScrollViewer through the template binding in ListTemplate.
        Padding = new Thickness(0, 12, 0, 0);
        FocusVisualStyle = null;
        ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(this, true);
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
        // Pixel scrolling keeps the outer offset in the same units as the distances that
        // ApplyWheel adds, rather than whole cards.
        VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
        Template = ListTemplate();
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        // Base runs first so an event already handled below is left alone; marking it handled
        // stops the ScrollViewer and the editor from scrolling on their own.
        base.OnPreviewMouseWheel(e);
        if (e.Handled || e.Delta == 0)
            return;
        e.Handled = true;
        var item = ContainerFromElement(this, e.OriginalSource as DependencyObject) as DocumentCardItem;
        // The distance is a third of the delta with the sign flipped, so a delta of -120 (wheel
        // down) queues a distance of 40 and a delta of 120 queues -40.
        wheel.Add((item, item?.Model, -e.Delta / 3.0));
        // Only the first queued notch schedules the render-priority callback; notches arriving
        // before it runs join the same batch.
        if (wheel.Count == 1)
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ApplyWheel));
    }

    /// <summary>
    /// Applies the batch in arrival order against a running outer offset and scrolls the list once
    /// at the end.
    /// </summary>
    private void ApplyWheel()
    {
        if (IsVisible && MongoJsonView.FindScrollViewer(this) is { } scroll)
        {
            double offset = scroll.VerticalOffset;
            foreach (var (card, model, distance) in wheel)
            {
                // A card recycled to another model since the notch arrived, or no card at all,
                // hands the whole distance to the outer list.
                double leftover = card != null && ReferenceEquals(card.Model, model)
                    ? card.ScrollEditor(distance)
                    : distance;
                // Each step is clamped to 0..ScrollableHeight, so an overshoot in one notch is not
                // carried into the next.
                offset = Math.Max(0, Math.Min(scroll.ScrollableHeight, offset + leftover));
            }
            scroll.ScrollToVerticalOffset(offset);
        }
        // The queue is cleared even when the list is hidden, so the next notch schedules a fresh
        // pass.
        wheel.Clear();
    }

    protected override DependencyObject GetContainerForItemOverride() => new DocumentCardItem(owner);

    protected override bool IsItemItsOwnContainerOverride(object item) => item is DocumentCardItem;

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        // Base preparation runs before Attach, which then puts the card's own layout back as
        // Content.
        base.PrepareContainerForItemOverride(element, item);
        ((DocumentCardItem)element).Attach((DocumentCardModel)item);
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        ((DocumentCardItem)element).Detach();
        base.ClearContainerForItemOverride(element, item);
    }

    /// <summary>
    /// Builds a bare template: an unfocusable ScrollViewer around the items presenter, taking the
    /// list's padding.
    /// </summary>
    private static ControlTemplate ListTemplate()
    {
        var template = new ControlTemplate(typeof(ListBox));
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        scroll.SetValue(UIElement.FocusableProperty, false);
        scroll.SetValue(System.Windows.Controls.Control.PaddingProperty, new TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
        scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        template.VisualTree = scroll;
        return template;
    }
}

/// <summary>
/// Card container: a 30-wide ordinal column and, beside it, a bordered editor with a loading label
/// laid over it in the same cell.
/// </summary>
internal sealed class DocumentCardItem : ListBoxItem
{
    /// <summary>
    /// Cap on the whole card, border included; the editor itself gets this minus the border widths.
    /// </summary>
    internal const double MaximumHeight = 460;

    private readonly MongoJsonView owner;
    private readonly TextBlock ordinal = new() { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5, 6, 0) };
    private readonly Border card = new()
    {
        CornerRadius = new CornerRadius(5),
        BorderThickness = new Thickness(1),
        MaxHeight = MaximumHeight,
        SnapsToDevicePixels = true
    };
    private readonly DocumentCardEditor editor = new();
    private readonly DocumentCardGutter gutter = new();
    private readonly ICSharpCode.AvalonEdit.Folding.FoldingElementGenerator generator = new();
    private readonly Grid layout = new();
    private readonly TextBlock loading = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false
    };
    /// <summary>
    /// True during MeasureOverride, so editor events fired while measuring do not set the height
    /// again.
    /// </summary>
    private bool measuring;

    internal DocumentCardItem(MongoJsonView owner)
    {
        this.owner = owner;
        FocusVisualStyle = null;
        Padding = new Thickness(0);
        Margin = new Thickness(0, 0, 8, 8);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Template = ItemTemplate();

        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.Children.Add(ordinal);
        Grid.SetColumn(card, 1);
        layout.Children.Add(card);
        card.Child = editor;
        Grid.SetColumn(loading, 1);
        layout.Children.Add(loading);
        editor.TextArea.TextView.DeferredLayoutChanged += (_, _) =>
        {
            var view = editor.TextArea.TextView;
            // A deferred layout that failed counts as busy, so the editor stays blocked and the
            // label shows the unavailable text.
            bool busy = view.DeferredLayoutInProgress || view.DeferredLayoutError != null;
            editor.IsHitTestVisible = !busy;
            if (busy)
                editor.TextArea.DefaultCaret().Hide();
            else if (editor.IsKeyboardFocusWithin)
                editor.TextArea.DefaultCaret().Show();
            loading.Text = Localizer.Localized(view.DeferredLayoutError == null ? "Loading_dots" : "Mongo_json_unavailable");
            loading.Foreground = owner.Palette.Text;
            loading.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            UpdateHeight();
        };
        editor.TextArea.LeftMargins.Add(gutter);
        // Inserted at index 0 so folding runs ahead of the editor's other element generators.
        editor.TextArea.TextView.ElementGenerators.Insert(0, generator);
        editor.ContextMenu = TextMenu();
        editor.GotKeyboardFocus += (_, _) => { if (Model is { } m) owner.Select(m); };
        // Focus moving to an element still inside the editor does not count as leaving the card.
        editor.LostKeyboardFocus += (_, _) => { if (Model is { } m && !editor.IsKeyboardFocusWithin) owner.CardLostFocus(m); };
        editor.PreviewKeyDown += EditorKeyDown;
        editor.TextArea.TextView.VisualLinesChanged += (_, _) => UpdateHeight();
        editor.TextChanged += (_, _) => UpdateHeight();
        Content = layout;
    }

    internal DocumentCardModel? Model { get; private set; }

    internal bool IsEditorFocused => editor.IsKeyboardFocusWithin;

    internal void FocusEditor()
    {
        editor.Focus();
        // Places the caret just past the first character, or at 0 for an empty document.
        editor.TextArea.DefaultCaret().Offset = Math.Min(1, editor.Document.TextLength);
    }

    internal void Attach(DocumentCardModel model)
    {
        Model = model;
        // The folding manager is cleared before the document is swapped so the generator never
        // pairs old foldings with the new document.
        generator.FoldingManager = null;
        editor.Document = model.Document;
        generator.FoldingManager = model.Foldings;
        gutter.Foldings = model.Foldings;
        ordinal.Text = model.Ordinal;
        // Base preparation assigns the data item as Content; putting the layout back keeps the
        // card's own visual tree.
        Content = layout;
        ApplyLook();
        UpdateHeight();
    }

    /// <summary>
    /// Measures, sets the editor height, and measures again when the card's desired height
    /// disagrees with the editor height plus the borders by more than 0.5.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        measuring = true;
        Size measured;
        try
        {
            measured = base.MeasureOverride(constraint);
            UpdateHeightCore();
            var desired = card.DesiredSize;
            if (Math.Abs(desired.Height - editor.Height - card.BorderThickness.Top - card.BorderThickness.Bottom) > 0.5)
            {
                // Invalidates every element from the editor up to this item, so the second measure
                // sees the new editor height in the same pass.
                for (DependencyObject? parent = editor; parent != null && parent != this; parent = VisualTreeHelper.GetParent(parent))
                    (parent as UIElement)?.InvalidateMeasure();
                measured = base.MeasureOverride(constraint);
            }
        }
        finally
        {
            // Cleared in finally, so a throwing measure does not leave UpdateHeight blocked.
            measuring = false;
        }
        return measured;
    }

    private void UpdateHeight()
    {
        if (!measuring)
            UpdateHeightCore();
    }

    /// <summary>
    /// While layout is deferred the card takes the full height; otherwise it uses the measured
    /// height or an estimate from line count times default line height.
    /// </summary>
    private void UpdateHeightCore()
    {
        var view = editor.TextArea.TextView;
        double documentHeight = view.DeferredLayoutInProgress
            ? MaximumHeight
            : view.DocumentHeight > 0 ? view.DocumentHeight : editor.Document.LineCount * view.DefaultLineHeight;
        // With a border of 1 on top and bottom the cap is 458; with zero padding, 10 lines of
        // height 16 give 160, while 40 lines give 640 and are capped at 458.
        double target = Math.Min(
            MaximumHeight - card.BorderThickness.Top - card.BorderThickness.Bottom,
            Math.Ceiling(documentHeight) + editor.Padding.Top + editor.Padding.Bottom);
        // The initial Height is NaN, so the first call always assigns a height.
        if (Math.Abs(editor.Height - target) > 0.5 || double.IsNaN(editor.Height))
            editor.Height = target;
    }

    internal void Detach()
    {
        generator.FoldingManager = null;
        gutter.Foldings = null;
        // With Model null, ApplyWheel's model check fails for this card and key handling stops at
        // the null check.
        Model = null;
    }

    internal void ApplyLook()
    {
        var palette = owner.Palette;
        card.Background = palette.Card;
        card.BorderBrush = IsSelected ? palette.Accent : palette.CardBorder;
        editor.UpdateFont();
        ordinal.FontFamily = editor.FontFamily;
        ordinal.FontSize = editor.FontSize;
        ordinal.Foreground = palette.Ruler;
        ordinal.Text = Model?.Ordinal ?? "";
        editor.Foreground = palette.Text;
        editor.SyntaxHighlighting = JsonHighlighting.For(palette);
        editor.TextArea.SelectionBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.EditorSelectionBackground);
        editor.TextArea.SelectionForeground = null;
        editor.TextArea.SelectionBorder = null;
        editor.TextArea.DefaultCaret().CaretBrush = palette.Text;
        // The editor is read-only while the owner is capturing or the model itself is read-only.
        editor.IsReadOnly = owner.IsCapturing || Model?.IsReadOnly == true;
        gutter.Numbers = palette.Ruler;
        gutter.RootChevron = palette.RootChevron;
        // Forces the gutter to redraw with the new brushes.
        gutter.InvalidateVisual();
    }

    protected override void OnSelected(RoutedEventArgs e)
    {
        base.OnSelected(e);
        card.BorderBrush = owner.Palette.Accent;
    }

    protected override void OnUnselected(RoutedEventArgs e)
    {
        base.OnUnselected(e);
        card.BorderBrush = owner.Palette.CardBorder;
    }

    /// <summary>
    /// While deferred layout is busy, every key except Tab is swallowed, so Tab can still move
    /// focus away.
    /// </summary>
    private void EditorKeyDown(object sender, KeyEventArgs e)
    {
        if (editor.TextArea.TextView.DeferredLayoutInProgress)
        {
            e.Handled = e.Key != Key.Tab;
            return;
        }
        if (Model == null || e.Key != Key.Z)
            return;
        switch (Keyboard.Modifiers)
        {
            case ModifierKeys.Control:
            case ModifierKeys.Control | ModifierKeys.Shift:
                // Ctrl+Z asks the owner for a database undo and Ctrl+Shift+Z for a redo; the event
                // stays unhandled when the owner declines, so the editor's own undo can still run.
                if (owner.TryDatabaseUndo(Model, (Keyboard.Modifiers & ModifierKeys.Shift) != 0))
                    e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Scrolls the editor's text view and returns the distance it could not use; during deferred
    /// layout it returns 0, so the whole notch is used up and the list does not move.
    /// </summary>
    internal double ScrollEditor(double distance)
    {
        if (editor.TextArea.TextView.DeferredLayoutInProgress)
            return 0;
        IScrollInfo scroll = editor.TextArea.TextView;
        double offset = scroll.VerticalOffset;
        // Example: offset 90, extent 500 and viewport 400 allow at most 100; a distance of 40
        // moves to 100 and returns 30.
        double target = Math.Max(0, Math.Min(Math.Max(0, scroll.ExtentHeight - scroll.ViewportHeight), offset + distance));
        scroll.SetVerticalOffset(target);
        // Tells the editor's scroll owner that the offset changed, so its scrollbar updates.
        scroll.ScrollOwner?.InvalidateScrollInfo();
        return distance - (target - offset);
    }

    private static ContextMenu TextMenu() => new()
    {
        Items =
        {
            new MenuItem { Command = ApplicationCommands.Cut },
            new MenuItem { Command = ApplicationCommands.Copy },
            new MenuItem { Command = ApplicationCommands.Paste },
            new Separator(),
            new MenuItem { Command = ApplicationCommands.SelectAll }
        }
    };

    /// <summary>
    /// The transparent background keeps the whole item hit-testable, and the template has no
    /// selection highlight, so the card border alone marks selection.
    /// </summary>
    private static ControlTemplate ItemTemplate()
    {
        var template = new ControlTemplate(typeof(ListBoxItem));
        var host = new FrameworkElementFactory(typeof(Border));
        host.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        host.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = host;
        return template;
    }

}
