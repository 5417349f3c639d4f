/*
 * Paints rounded panels behind fenced code blocks in the chat's markdown views, keeps one markdown
 * view per chat message, and places each view into whichever recycled item container currently
 * shows that message. Setting the pool on the ItemsControl attaches it to the list, and the
 * inherited property then reaches every MarkdownChatHost, which asks the pool for its message's
 * view. On each layout pass the pool corrects scrolling in one of two ways: it keeps following the
 * bottom while the view sits there, or it holds the line at the top of the viewport in place.
 * Content or item changes skip one correction pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MelsaVel.Source.MarkdownEditor.Rendering;
using MelsaVel.Source.Models.AI;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.Service.AIChat.Markdown;

/// <summary>Darkened panel behind fenced code blocks.</summary>
internal sealed class CodeBlockBackgroundRenderer : IBackgroundRenderer
{
    /// <summary>
    /// Drawn on the background layer, so the panel sits beneath the text.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Background;

    private const double CornerRadius = 15;

    private readonly MarkdownChatView view;

    public CodeBlockBackgroundRenderer(MarkdownChatView view)
    {
        this.view = view;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        var background = view.Brush("WindowBackgroundBrush");
        // If the brush resource is missing, nothing is drawn; the border is optional.
        if (background == null) return;
        var border = view.Brush("ControlBorderColorBrush") is { } b ? new Pen(b, .5) : null;
        foreach (var (bar, _) in VisibleBlocks(textView, view))
            drawingContext.DrawRoundedRectangle(background, border, bar, CornerRadius, CornerRadius);
    }

    /// <summary>Visual rows of the code blocks meeting the viewport. The opening and closing marker lines are hidden, so the panel is fitted to the first and last line shown. A block spilling past a viewport edge gets a fixed marker-line height of room there.</summary>
    internal static IEnumerable<(Rect Bar, int Content)> VisibleBlocks(TextView textView, MarkdownChatView view)
    {
        var document = textView.Document;
        // Offsets and VisualTop are only read from valid visual lines; otherwise nothing is
        // yielded.
        if (document == null || !textView.VisualLinesValid) yield break;
        var lines = textView.VisualLines;
        if (lines.Count == 0) yield break;
        var viewStart = lines[0].FirstDocumentLine.Offset;
        var viewEnd = lines[lines.Count - 1].LastDocumentLine.EndOffset;
        var model = view.Model;
        // The range is widened by one on each side so blocks whose markers touch the viewport
        // edges are still found; Math.Max keeps the start at or above zero.
        foreach (var (start, contentStart, block) in model.CodeBlocksIn(Math.Max(0, viewStart - 1), viewEnd + 1))
        {
            var open = !model.Tokens[block].Completed;
            double top = double.NaN, bottom = double.NaN;
            // This is the fallback height if no non-empty line is seen: mono line spacing times
            // the base font size.
            var lineHeight = view.MonoFontFamily.LineSpacing * view.BaseFontSize;
            foreach (var vl in lines)
            {
                var end = vl.LastDocumentLine.EndOffset;
                // This is an open block whose content starts at the very end of the document on an
                // empty line. That line is kept so a freshly opened block still gets a panel.
                var empty = open && vl.FirstDocumentLine.Offset == contentStart
                    && vl.FirstDocumentLine.Length == 0 && contentStart == document.TextLength;
                // The panel covers only lines from the block start up to, but not including, the
                // line at contentStart.
                if (end < start || (vl.FirstDocumentLine.Offset >= contentStart && !empty)) continue;
                var y = vl.VisualTop - textView.VerticalOffset;
                if (double.IsNaN(top)) top = y;
                bottom = y + vl.Height;
                // Tracks the height of the last non-empty line so the extra trailing room matches
                // the rendered text.
                if (vl.FirstDocumentLine.Length > 0) lineHeight = vl.TextLines[vl.TextLines.Count - 1].Height;
            }
            // No visual line fell in the block, so no panel is drawn.
            if (double.IsNaN(top)) continue;
            if (start < viewStart) top -= 30;              // opening marker line, above the top edge
            if (contentStart > viewEnd + 1) bottom += 30;  // closing marker line, past the bottom edge
            else if (open) bottom += lineHeight;           // trailing line that VisualLines skips
            // The panel spans the full width and is shifted by the horizontal offset so it scrolls
            // with the text; Math.Max guards against a negative width before layout.
            yield return (new Rect(-textView.HorizontalOffset, top, Math.Max(0, textView.ActualWidth), bottom - top), block);
        }
    }
}

/// <summary>One native markdown view per message of the chat, kept across recycled containers so text selections, context menus, and find state keep working.</summary>
public sealed class MarkdownChatViews
{
    /// <summary>
    /// Caps consecutive corrections, so a reflow that keeps moving stops being chased after 20
    /// passes.
    /// </summary>
    private const int MaximumCorrections = 20;

    private readonly Func<bool> usesPostgreSqlRules;
    /// <summary>
    /// Keyed by message instance; a message dropped by Keep gets a new view if it is asked for
    /// again.
    /// </summary>
    private readonly Dictionary<AIMessageModel, MarkdownChatView> views = [];
    public MarkdownChatViews(Func<bool> usesPostgreSqlRules) => this.usesPostgreSqlRules = usesPostgreSqlRules;

    /// <summary>The stable native view of a message.</summary>
    internal MarkdownChatView For(AIMessageModel message)
    {
        // Returning the same view keeps its selection and find state across container recycling.
        if (views.TryGetValue(message, out var existing)) return existing;
        var view = new MarkdownChatView { DataContext = message, UsesPostgreSqlRules = usesPostgreSqlRules() };
        view.SetBinding(MarkdownChatView.IsErrorProperty, new Binding(nameof(AIMessageModel.Error)));
        view.SetBinding(MarkdownChatView.IsFinishedProperty, new Binding(nameof(AIMessageModel.IsFinished)));
        view.SetBinding(MarkdownChatView.TextProperty, new Binding(nameof(AIMessageModel.Content)));
        // The flag makes the next layout pass skip corrections and just record the new position.
        view.ContentChanged += (_, _) => contentChanged = true;
        return views[message] = view;
    }

    public void Keep(IEnumerable<AIMessageModel> messages)
    {
        // Removes views whose messages are absent from the given set; duplicate messages in the
        // input are harmless.
        var kept = new HashSet<AIMessageModel>(messages);
        foreach (var message in views.Keys.Where(message => !kept.Contains(message)).ToList())
            views.Remove(message);
    }

    public void Clear() => views.Clear();

    // Scroll compensation: keep the line at the top of the viewport in place while bubbles
    // above reflow on layout.
    internal void Attach(ItemsControl list)
    {
        // Attaching the same list twice would subscribe the handlers twice.
        if (this.list == list) return;
        this.list = list;
        list.LayoutUpdated += ListLayoutUpdated;
        ((INotifyCollectionChanged)list.Items).CollectionChanged += ItemsChanged;
    }

    internal void Detach(ItemsControl list)
    {
        if (this.list != list) return;
        list.LayoutUpdated -= ListLayoutUpdated;
        ((INotifyCollectionChanged)list.Items).CollectionChanged -= ItemsChanged;
        // The cached scroll viewer and panel belong to the old list's template, so they are
        // forgotten.
        this.list = null; scroll = null; rows = null; anchor = null;
    }

    private ItemsControl list;
    private ScrollViewer scroll;
    private Panel rows;
    private (MarkdownChatView View, int Line, double Top)? anchor;
    private double lastOffset;
    /// <summary>
    /// NaN means the view is not following the bottom; otherwise it holds the ScrollableHeight from
    /// the last follow.
    /// </summary>
    private double followedBottom = double.NaN;
    private bool atBottom;
    private bool contentChanged;
    private int corrections;

    private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        => contentChanged = true;

    private void ListLayoutUpdated(object sender, EventArgs e)
    {
        if (list == null) return;
        // Looked up lazily and retried on each pass until the template has produced both.
        scroll ??= Descendant<ScrollViewer>(list);
        rows ??= Descendant<VirtualizingStackPanel>(list);
        if (scroll == null || rows == null) return;
        var offset = scroll.VerticalOffset;
        // Half a pixel of tolerance below the true end.
        var limit = Math.Max(0, scroll.ScrollableHeight - .5);
        if (contentChanged)
        {
            contentChanged = false;
        }
        else if (corrections < MaximumCorrections)
        {
            // The end moved while the view was following it; keep following.
            if ((double.IsNaN(followedBottom) ? atBottom && offset == lastOffset : offset >= followedBottom - .5) && offset < limit)
            {
                corrections++;
                followedBottom = scroll.ScrollableHeight;
                scroll.ScrollToBottom();
                return;
            }
            // This applies only to small offset moves (less than a viewport), when the anchored
            // view still spans the top edge and its line's top moved by more than half a pixel.
            if (anchor is var (view, line, top) && Math.Abs(offset - lastOffset) < scroll.ViewportHeight
                && view.LineAtTopOf(scroll) != null
                && view.LineTop(line) is { } now && Math.Abs(now - top) > .5)
            {
                corrections++;
                anchor = (view, line, now);
                // The offset is shifted by the change in the line's top; if the top went from -12
                // to 28, the offset grows by 40. The anchor keeps the new top so the next pass
                // measures from it.
                lastOffset = offset + now - top;
                atBottom = lastOffset >= limit;
                scroll.ScrollToVerticalOffset(lastOffset);
                return;
            }
        }
        // No correction was made, so the counter resets and the current state is recorded as the
        // new baseline.
        corrections = 0;
        followedBottom = double.NaN;
        anchor = LineAtTop();
        lastOffset = offset;
        atBottom = offset >= limit;
    }

    /// <summary>The line of the markdown view cut by the top edge of the viewport, with its current top.</summary>
    private (MarkdownChatView View, int Line, double Top)? LineAtTop()
    {
        // Rows are checked in order. Hidden rows and rows wholly above the edge are skipped. The
        // first row reaching to or below the edge ends the search, giving its anchor line or null.
        for (var i = 0; i < rows.Children.Count; i++)
        {
            if (!(rows.Children[i] is FrameworkElement row) || !row.IsVisible) continue;
            double y;
            try { y = row.TranslatePoint(new Point(0, 0), scroll).Y; }
            catch (InvalidOperationException) { continue; }   // not yet joined to the panel's visual tree
            if (y + row.ActualHeight <= 0) continue;
            if (y >= 0) break;
            if (Descendant<MarkdownChatHost>(row)?.Child is MarkdownChatView { } view && view.LineAtTopOf(scroll) is { } line && view.LineTop(line) is { } top)
                return (view, line, top);
            break;
        }
        return null;
    }

    /// <summary>
    /// Depth-first, returns the first match in child order; the parent itself is not tested.
    /// </summary>
    private static T Descendant<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (Descendant<T>(child) is { } match2) return match2;
        }
        return null;
    }
}

/// <summary>Keeps the markdown view of one message in the tree, pooled across recycled containers.</summary>
public sealed class MarkdownChatHost : Decorator
{
    /// <summary>
    /// Inherited, so a pool set on the list reaches every host in its containers; a change makes
    /// each host refresh its child.
    /// </summary>
    public static readonly DependencyProperty ViewsProperty =
        DependencyProperty.RegisterAttached("Views", typeof(MarkdownChatViews), typeof(MarkdownChatHost),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as MarkdownChatHost)?.Show()));

    public static MarkdownChatViews GetViews(DependencyObject element) => (MarkdownChatViews)element.GetValue(ViewsProperty);

    /// <summary>
    /// Setting the pool on an ItemsControl through this method also moves scroll compensation from
    /// the old pool to the new one.
    /// </summary>
    public static void SetViews(DependencyObject element, MarkdownChatViews value)
    {
        if (element is ItemsControl list)
        {
            GetViews(list)?.Detach(list);
            value?.Attach(list);
        }
        element.SetValue(ViewsProperty, value);
    }

    public MarkdownChatHost() => DataContextChanged += (_, _) => Show();

    private void Show()
    {
        // If the DataContext is not a message or there is no pool, the host is left empty.
        var view = DataContext is AIMessageModel message && GetViews(this) is { } pool ? pool.For(message) : null;
        if (Child == view) return;
        // A view can have only one visual parent, so it is taken from the host that showed it
        // before.
        if (view?.Parent is MarkdownChatHost host)
            host.Child = null;
        Child = view;
    }
}
