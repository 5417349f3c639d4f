/*
 * Keeps one selection across a set of rendered markdown surfaces inside a RichTextBox (rich-text
 * runs, AvalonEdit editors and opaque elements) and maps it back to markdown source offsets, so
 * that Copy yields markdown rather than display text. Registration wraps each control in a Surface
 * that owns one or more Segments, and Complete reorders all segments by source position. Mouse,
 * keyboard and command handlers move the anchor and active points. PaintSelection then turns them
 * into one source range through GetRange and pushes that range to every surface. The applying flag
 * is set during that push so the surfaces' own SelectionChanged handlers do not feed back into the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.Service.AIChat.MdRenderer
{
    internal sealed class MarkdownSelectionController
    {
        private readonly RichTextBox root;
        private readonly MarkdownSourceMap sourceMap;
        private readonly string markdown;
        /// <summary>
        /// Surfaces in registration order; Hit walks this list backwards, so later registrations
        /// win where hit regions overlap.
        /// </summary>
        private readonly List<Surface> surfaces = new List<Surface>();
        /// <summary>
        /// Every segment of every surface. After Complete, list position equals Segment.Index,
        /// which is the ordering key SelectionPoint.CompareTo uses.
        /// </summary>
        private readonly List<Segment> segments = new List<Segment>();
        private readonly DispatcherTimer scrollTimer;
        private SelectionPoint anchor;
        private SelectionPoint active;
        /// <summary>
        /// applying is set while the controller itself changes selection or focus, so re-entrant
        /// events are ignored. dragging is true only while mouse capture succeeded.
        /// preserveClickSelection keeps a double- or triple-click selection until the pointer
        /// really moves. selectAll makes the selected markdown the whole string.
        /// </summary>
        private bool applying, dragging, preserveClickSelection, selectAll;
        private ScrollViewer scrollViewer;
        /// <summary>
        /// Hyperlink under a plain single click. It is navigated on mouse up only if no selection
        /// formed in between.
        /// </summary>
        private Hyperlink pendingLink;
        private Point mouseDownPosition;

        /// <summary>
        /// Hooks preview events on the root, so the controller sees input before the nested
        /// controls do.
        /// </summary>
        internal MarkdownSelectionController(RichTextBox root, MarkdownSourceMap sourceMap, string markdown)
        {
            this.root = root;
            this.sourceMap = sourceMap;
            this.markdown = markdown;
            root.PreviewMouseLeftButtonDown += MouseDown;
            root.PreviewMouseMove += MouseMove;
            root.PreviewMouseLeftButtonUp += MouseUp;
            root.LostMouseCapture += (_, _) => StopDrag();
            root.PreviewKeyDown += KeyDown;
            root.Unloaded += (_, _) => StopDrag();
            // Swallows bring-into-view requests caused by programmatic selection or focus changes,
            // so painting a selection never scrolls the view.
            root.RequestBringIntoView += (_, e) => { if (applying) e.Handled = true; };
            CommandManager.AddPreviewCanExecuteHandler(root, CanExecute);
            CommandManager.AddPreviewExecutedHandler(root, Execute);
            // Ticks every 40 ms at Input priority, and only while a drag is active, to auto-scroll
            // near viewport edges.
            scrollTimer = new DispatcherTimer(DispatcherPriority.Input, root.Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(40) };
            scrollTimer.Tick += AutoScroll;
        }

        /// <summary>
        /// When selectAll is set, returns the full markdown instead of a mapped span. A collapsed
        /// range (end equal to start) yields an empty string.
        /// </summary>
        private string SelectedMarkdown
        {
            get
            {
                if (selectAll) return markdown;
                GetRange(out int start, out int end);
                return end > start ? sourceMap.GetMarkdown(start, end) : string.Empty;
            }
        }

        /// <summary>
        /// Keeps one RichSurface per distinct RichTextBox. Further runs in the same box become
        /// additional segments of that surface, and the SelectionChanged handler is attached only
        /// once, when the surface is first created.
        /// </summary>
        internal void RegisterRun(RichTextBox textBox, Run run, MarkdownSourceMap.TextMap map)
        {
            var surface = surfaces.OfType<RichSurface>().FirstOrDefault(s => s.TextBox == textBox);
            if (surface == null)
            {
                surface = new RichSurface(textBox);
                surfaces.Add(surface);
                textBox.SelectionChanged += (_, e) =>
                {
                    // Ignores changes the controller caused, changes made mid-drag, and changes
                    // bubbling up from nested text boxes whose OriginalSource is not this box.
                    if (applying || dragging || !ReferenceEquals(e.OriginalSource, textBox)) return;
                    anchor = surface.FromPointer(textBox.Selection.Start);
                    active = surface.FromPointer(textBox.Selection.End);
                    selectAll = false;
                    PaintSelection();
                };
            }
            AddSegment(surface, map, run);
        }

        /// <summary>
        /// Each editor gets its own surface with exactly one segment. Its offsets are editor
        /// document offsets, so editor selection start and end map straight onto SelectionPoints.
        /// </summary>
        internal void RegisterEditor(TextEditor editor, MarkdownSourceMap.TextMap map)
        {
            var surface = new EditorSurface(editor);
            surfaces.Add(surface);
            var segment = AddSegment(surface, map, null);
            editor.TextArea.SelectionChanged += (_, _) =>
            {
                if (applying || dragging) return;
                anchor = new SelectionPoint(segment, editor.SelectionStart);
                active = new SelectionPoint(segment, editor.SelectionStart + editor.SelectionLength);
                selectAll = false;
                PaintSelection();
            };
        }

        /// <summary>
        /// Represents a non-text element as a single placeholder character mapped to its source
        /// span, so a selection running across the element includes that source text.
        /// </summary>
        internal void RegisterElement(FrameworkElement element, int sourceStart, int sourceLength)
        {
            var surface = new ElementSurface(element);
            surfaces.Add(surface);
            AddSegment(surface, sourceMap.MapSynthetic("￼", sourceStart, sourceLength), null);
        }

        /// <summary>
        /// Lets a surface accept hits on a different element than the one it renders into. Does
        /// nothing if the element was never registered.
        /// </summary>
        internal void SetHitRegion(FrameworkElement element, FrameworkElement region)
        {
            var surface = surfaces.FirstOrDefault(s => ReferenceEquals(s.Element, element));
            if (surface != null) surface.HitRegion = region;
        }

        private Segment AddSegment(Surface surface, MarkdownSourceMap.TextMap map, Run run)
        {
            // Index starts as registration order; Complete later replaces it with source order.
            var segment = new Segment(surface, map, run) { Index = segments.Count };
            surface.Segments.Add(segment);
            segments.Add(segment);
            return segment;
        }

        internal void Complete()
        {
            // Sorts by the source start of each segment's first character. Ties keep registration
            // order because the provisional Index breaks them.
            segments.Sort((a, b) =>
            {
                int c = a.Map.SourceStart(0).CompareTo(b.Map.SourceStart(0));
                return c == 0 ? a.Index.CompareTo(b.Index) : c;
            });
            // Renumbers after the sort so Index again matches list position, which Adjacent relies
            // on when it steps to neighbouring segments.
            for (int i = 0; i < segments.Count; i++) segments[i].Index = i;
            var used = segments.Where(s => s.Map.Length > 0).ToList();
            // Passes the whole markdown range, plus the source start of the first non-empty
            // segment and the source end of the last, to AddSyntaxSpan. Zero-length segments are
            // excluded so they cannot stretch those bounds.
            if (used.Count > 0) sourceMap.AddSyntaxSpan(0, markdown.Length, used[0].Map.SourceStart(0), used[used.Count - 1].Map.SourceEnd(used[used.Count - 1].Map.Length));
        }

        private void CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Only Copy and SelectAll are intercepted; every other command passes through
            // untouched.
            if (e.Command != ApplicationCommands.Copy && e.Command != ApplicationCommands.SelectAll) return;
            if (IsInteractive(e.OriginalSource as DependencyObject)) return;
            // Copy with an empty controller selection inside an editor is left to the editor's own
            // handler, so copying text typed there still works.
            if (e.Command == ApplicationCommands.Copy && SelectedMarkdown.Length == 0 && IsEditorInput(e.OriginalSource as DependencyObject)) return;
            // SelectAll is available whenever any segment exists, and Copy whenever the mapped
            // markdown is non-empty.
            e.CanExecute = e.Command == ApplicationCommands.SelectAll ? segments.Count > 0 : SelectedMarkdown.Length > 0;
            e.Handled = true;
        }

        private void Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (IsInteractive(e.OriginalSource as DependencyObject)) return;
            if (e.Command == ApplicationCommands.Copy)
            {
                string content = SelectedMarkdown;
                // Outside an editor, an empty Copy is still marked handled, so the nested
                // RichTextBox does not copy its display text instead.
                if (content.Length == 0 && IsEditorInput(e.OriginalSource as DependencyObject)) return;
                if (content.Length > 0) SystemService.TrySaveToClipboard(content);
                e.Handled = true;
            }
            else if (e.Command == ApplicationCommands.SelectAll && segments.Count > 0)
            {
                // Spans from offset 0 of the first segment to the end of the last. selectAll then
                // widens the painted range to the whole markdown.
                anchor = new SelectionPoint(segments[0], 0);
                active = new SelectionPoint(segments[segments.Count - 1], segments[segments.Count - 1].Map.Length);
                selectAll = true;
                PaintSelection();
                e.Handled = true;
            }
        }

        private void MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsInteractive(e.OriginalSource as DependencyObject)) return;
            var hit = Hit(e.GetPosition(root));
            if (hit == null) return;
            mouseDownPosition = e.GetPosition(root);
            pendingLink = null;
            // For a plain single click, walks up from the original source to the root looking for
            // an enclosing Hyperlink to remember.
            if (e.ClickCount == 1 && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
                for (DependencyObject source = e.OriginalSource as DependencyObject; source != null && !ReferenceEquals(source, root); source = Parent(source))
                    if (source is Hyperlink link) { pendingLink = link; break; }
            // Focus moves to the clicked surface under applying, so any selection change or
            // bring-into-view it triggers is ignored.
            applying = true;
            try { hit.Segment.Surface.Element.Focus(); }
            finally { applying = false; }
            selectAll = false;
            // Shift-click keeps the existing anchor and extends from it. Without Shift, or with no
            // earlier anchor, the click starts a new selection.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || anchor == null) anchor = hit;
            active = hit;
            preserveClickSelection = e.ClickCount >= 2;
            if (e.ClickCount >= 2)
            {
                string text = hit.Segment.Map.DisplayText;
                // Clamps the offset to the last character so a click past the end still picks a
                // character. For example, text "ab" clicked at offset 2 gives start 1; empty text
                // gives 0.
                int start = Math.Min(hit.Offset, Math.Max(0, text.Length - 1));
                int end = start;
                if (e.ClickCount == 2)
                {
                    // A double click takes the run of characters of the same class (word or
                    // non-word) around start, stopping at whitespace. For example, "foo.bar"
                    // clicked at offset 1 selects 0..3, "foo". A triple click takes the line
                    // within this segment's display text, bounded by '\n'.
                    bool word = start < text.Length && IsWord(text[start]);
                    while (start > 0 && !char.IsWhiteSpace(text[start - 1]) && IsWord(text[start - 1]) == word) start--;
                    while (end < text.Length && !char.IsWhiteSpace(text[end]) && IsWord(text[end]) == word) end++;
                }
                else
                {
                    while (start > 0 && text[start - 1] != '\n') start--;
                    while (end < text.Length && text[end] != '\n') end++;
                }
                anchor = new SelectionPoint(hit.Segment, start);
                active = new SelectionPoint(hit.Segment, end);
            }
            // Captures the whole subtree so moves over nested controls still arrive. Dragging, and
            // with it auto-scroll, starts only if the capture succeeded.
            dragging = Mouse.Capture(root, CaptureMode.SubTree);
            scrollViewer = AncestorScroll(root, false);
            if (dragging) scrollTimer.Start();
            PaintSelection();
            e.Handled = true;
        }

        /// <summary>
        /// Walks from the source up to the root. Buttons, scroll bars, thumbs, text boxes that are
        /// not registered surfaces, and Ctrl-clicked hyperlinks count as interactive and keep their
        /// own behaviour.
        /// </summary>
        private bool IsInteractive(DependencyObject source)
        {
            while (source != null && !ReferenceEquals(source, root))
            {
                if (source is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.ScrollBar or System.Windows.Controls.Primitives.Thumb)
                    return true;
                if (source is System.Windows.Controls.Primitives.TextBoxBase && !surfaces.Any(surface => ReferenceEquals(surface.Element, source)))
                    return true;
                if (source is Hyperlink && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                    return true;
                source = Parent(source);
            }
            return false;
        }

        /// <summary>
        /// True when the source lies inside a registered AvalonEdit editor. This lets Copy fall
        /// back to the editor when the controller has nothing selected.
        /// </summary>
        private bool IsEditorInput(DependencyObject source)
        {
            while (source != null && !ReferenceEquals(source, root))
            {
                if (surfaces.Any(surface => surface is EditorSurface && ReferenceEquals(surface.Element, source)))
                    return true;
                source = Parent(source);
            }
            return false;
        }

        private void ExtendDragSelection(Point position)
        {
            // A multi-click selection survives small jitter. It is replaced only once movement
            // exceeds the system drag distance on either axis.
            if (preserveClickSelection)
            {
                var delta = position - mouseDownPosition;
                if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                preserveClickSelection = false;
            }
            // A null hit keeps the previous active point instead of clearing the selection.
            active = Hit(position) ?? active;
            PaintSelection();
        }

        private void MouseMove(object sender, MouseEventArgs e)
        {
            if (!dragging) return;
            // The button was released without a MouseUp reaching the controller, so the drag ends
            // here.
            if (e.LeftButton != MouseButtonState.Pressed) { StopDrag(); return; }
            // Moving more than 4 units from the press point turns the click into a drag, so the
            // remembered link is no longer followed.
            if ((e.GetPosition(root) - mouseDownPosition).Length > 4) pendingLink = null;
            ExtendDragSelection(e.GetPosition(root));
            e.Handled = true;
        }

        private void MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!dragging) return;
            ExtendDragSelection(e.GetPosition(root));
            // The link is read before StopDrag, because StopDrag clears it.
            var link = pendingLink;
            StopDrag();
            // Navigates only when the selection is collapsed, by raising RequestNavigate on the
            // link itself, so a drag that starts on a link only selects text.
            if (link?.NavigateUri != null && anchor?.CompareTo(active) == 0)
                link.RaiseEvent(new System.Windows.Navigation.RequestNavigateEventArgs(link.NavigateUri, link.TargetName) { RoutedEvent = Hyperlink.RequestNavigateEvent });
            e.Handled = true;
        }

        private void StopDrag()
        {
            dragging = false;
            preserveClickSelection = false;
            pendingLink = null;
            scrollTimer.Stop();
            // Releases capture only if the root still holds it, so capture taken by another
            // element is left alone.
            if (ReferenceEquals(Mouse.Captured, root)) Mouse.Capture(null);
        }

        private SelectionPoint Hit(Point point)
        {
            if (segments.Count == 0) return null;
            // Points above the root snap to the very start of the selection range, and points
            // below it snap to the very end, which lets a drag past the edges select everything.
            if (point.Y < 0) return new SelectionPoint(segments[0], 0);
            if (point.Y > root.ActualHeight) return new SelectionPoint(segments[segments.Count - 1], segments[segments.Count - 1].Map.Length);
            // The root is skipped here and tried afterwards, so nested surfaces take precedence
            // over the container. Each candidate is tested against its hit region but receives the
            // point in its own element's coordinates.
            foreach (var surface in surfaces.Where(s => !ReferenceEquals(s.Element, root)).Reverse())
            {
                if (!surface.Element.IsVisible) continue;
                var regionPoint = root.TranslatePoint(point, surface.HitRegion);
                if (new Rect(surface.HitRegion.RenderSize).Contains(regionPoint))
                    return surface.Hit(root.TranslatePoint(point, surface.Element));
            }
            var container = surfaces.FirstOrDefault(s => ReferenceEquals(s.Element, root))?.Hit(point);
            if (container != null) return container;
            // When nothing contains the point, the nearest visible surface by Distance is used.
            var nearest = surfaces.Where(s => s.Element.IsVisible).OrderBy(s => Distance(point, s.HitRegion)).FirstOrDefault();
            return nearest?.Hit(root.TranslatePoint(point, nearest.Element));
        }

        private double Distance(Point point, FrameworkElement element)
        {
            Point local = root.TranslatePoint(point, element);
            // Vertical distance is weighted 1000 times more than horizontal, so a surface on the
            // same row wins. For example, 10 units to the side scores 10, while 1 unit above
            // scores 1000.
            return Math.Max(0, Math.Max(-local.Y, local.Y - element.ActualHeight)) * 1000 +
                   Math.Max(0, Math.Max(-local.X, local.X - element.ActualWidth));
        }

        private void GetRange(out int start, out int end)
        {
            start = end = 0;
            if (anchor == null || active == null) return;
            // Orders the two points by segment index, then offset, so start always comes from the
            // earlier point whatever the drag direction.
            bool reverse = anchor.CompareTo(active) > 0;
            var first = reverse ? active : anchor;
            var second = reverse ? anchor : active;
            start = first.Segment.Map.SourceStart(first.Offset);
            end = second.Segment.Map.SourceEnd(second.Offset);
            // A collapsed selection maps to an empty range at start, even if SourceEnd at that
            // offset differs from SourceStart.
            if (anchor.CompareTo(active) == 0) end = start;
        }

        private void PaintSelection()
        {
            // Prevents recursion when a surface's Select raises events that lead back here.
            if (applying) return;
            GetRange(out int start, out int end);
            if (selectAll) { start = 0; end = markdown.Length; }
            applying = true;
            try
            {
                // Every surface gets the same source range and clips it to its own segments.
                // Math.Max keeps end from falling below start.
                foreach (var surface in surfaces) surface.Select(start, Math.Max(start, end));
            }
            finally
            {
                applying = false;
            }
        }

        private void KeyDown(object sender, KeyEventArgs e)
        {
            if (segments.Count == 0 || IsInteractive(e.OriginalSource as DependencyObject)) return;
            // Ctrl makes Left/Right move by word and Home/End go to the document ends. Shift keeps
            // the anchor so the selection grows.
            bool extend = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool select = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Escape collapses the selection onto the active point.
            if (e.Key == Key.Escape) { anchor = active; selectAll = false; PaintSelection(); e.Handled = true; return; }
            if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End)) return;
            active = active ?? new SelectionPoint(segments[0], 0);
            var next = active;
            if (e.Key is Key.Left or Key.Right)
            {
                int direction = e.Key == Key.Left ? -1 : 1;
                // Without Shift, Left or Right on a non-empty selection collapses it to the
                // earlier or later edge instead of moving the caret.
                bool collapsing = !select && anchor != null && anchor.CompareTo(active) != 0;
                next = collapsing
                    ? direction < 0 ? (anchor.CompareTo(active) < 0 ? anchor : active) : (anchor.CompareTo(active) > 0 ? anchor : active)
                    : Adjacent(active, direction);
                // Ctrl+Left/Right keeps stepping while the character being crossed is a word
                // character. It stops at a non-word character, at a segment edge, or when Adjacent
                // cannot move any further.
                if (extend && !collapsing)
                    while (next.CompareTo(active) != 0)
                    {
                        string text = next.Segment.Map.DisplayText;
                        if (next.Offset == 0 || next.Offset >= text.Length || !IsWord(text[direction < 0 ? next.Offset - 1 : next.Offset])) break;
                        var candidate = Adjacent(next, direction);
                        if (candidate.CompareTo(next) == 0) break;
                        next = candidate;
                    }
            }
            else if (extend && e.Key is Key.Home or Key.End)
            {
                next = e.Key == Key.Home ? new SelectionPoint(segments[0], 0) : new SelectionPoint(segments[segments.Count - 1], segments[segments.Count - 1].Map.Length);
            }
            else
            {
                // Up/Down and plain Home/End work from geometry. From the caret's mid-line,
                // Up/Down shift by one line height (at least 12), and Home/End move to the left or
                // right edge of the surface's element. The result is then re-hit through the root.
                var rect = active.Segment.Surface.Caret(active);
                if (!rect.IsEmpty)
                {
                    var point = new Point(rect.X, rect.Y + rect.Height / 2);
                    if (e.Key is Key.Up or Key.Down)
                        point.Y += Math.Max(12, rect.Height) * (e.Key == Key.Up ? -1 : 1);
                    else
                        point.X = e.Key == Key.Home ? 0 : active.Segment.Surface.Element.ActualWidth - 1;
                    next = Hit(active.Segment.Surface.Element.TranslatePoint(point, root)) ?? active;
                }
            }
            // Without Shift the anchor follows, leaving a collapsed caret.
            if (!select) anchor = next;
            active = next;
            selectAll = false;
            PaintSelection();
            BringActiveIntoView();
            e.Handled = true;
        }

        private void BringActiveIntoView()
        {
            if (active == null) return;
            var caret = active.Segment.Surface.Caret(active);
            // An empty caret rectangle means no position could be measured, so no scrolling is
            // requested.
            if (!caret.IsEmpty) active.Segment.Surface.Element.BringIntoView(caret);
        }

        /// <summary>
        /// Moves one character. A step past a segment's end lands at offset 1 of the next segment,
        /// and a step back from a segment's start lands at Length - 1 of the previous one. Empty
        /// segments are passed over because offset 1 still lies outside them. At either end of the
        /// document the original point is returned.
        /// </summary>
        private SelectionPoint Adjacent(SelectionPoint point, int direction)
        {
            var segment = point.Segment;
            int offset = point.Offset + direction;
            while (offset < 0 || offset > segment.Map.Length)
            {
                int other = segment.Index + direction;
                if (other < 0 || other >= segments.Count) return point;
                segment = segments[other];
                offset = direction > 0 ? 1 : segment.Map.Length - 1;
            }
            string text = segment.Map.DisplayText;
            // Steps over the second half of a surrogate pair, so the caret never sits between its
            // two halves.
            if (offset > 0 && offset < text.Length && char.IsHighSurrogate(text[offset - 1]) && char.IsLowSurrogate(text[offset])) offset += direction;
            return new SelectionPoint(segment, offset);
        }

        private void AutoScroll(object sender, EventArgs e)
        {
            if (!dragging || Mouse.LeftButton != MouseButtonState.Pressed) { StopDrag(); return; }
            // Scrolling is paused while a multi-click selection is still being preserved.
            if (preserveClickSelection) return;
            var position = Mouse.GetPosition(root);
            bool changed = false;
            // Vertical auto-scroll runs only while the pointer is within the root's height;
            // outside it, Hit already snaps to the document ends.
            if (scrollViewer != null && position.Y >= 0 && position.Y <= root.ActualHeight)
            {
                var inner = Mouse.GetPosition(scrollViewer);
                double delta = EdgeDelta(inner.Y, scrollViewer.ActualHeight);
                // UpdateLayout runs so the re-hit below sees the new scroll position.
                if (delta != 0) { scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + delta); scrollViewer.UpdateLayout(); changed = true; }
            }
            // Horizontal scrolling uses the nearest horizontally scrollable ancestor of the
            // surface under the active point, unless that is the same viewer used for vertical
            // scrolling.
            var horizontalScroll = active == null ? null : AncestorScroll(active.Segment.Surface.Element, true);
            if (horizontalScroll != null && horizontalScroll != scrollViewer)
            {
                var inner = Mouse.GetPosition(horizontalScroll);
                double delta = EdgeDelta(inner.X, horizontalScroll.ActualWidth);
                if (delta != 0) { horizontalScroll.ScrollToHorizontalOffset(horizontalScroll.HorizontalOffset + delta); horizontalScroll.UpdateLayout(); changed = true; }
            }
            if (changed)
            {
                active = Hit(Mouse.GetPosition(root)) ?? active;
                PaintSelection();
            }
        }

        /// <summary>
        /// Within 24 units of either edge, scrolls toward that edge by half the depth into the
        /// band, clamped to 4..40. For example, position 10 gives (24 - 10) / 2 = 7, so -7, and
        /// position -100 gives 62, clamped to -40.
        /// </summary>
        private static double EdgeDelta(double position, double length)
        {
            if (position < 24) return -Math.Min(40, Math.Max(4, (24 - position) / 2));
            if (position > length - 24) return Math.Min(40, Math.Max(4, (position - length + 24) / 2));
            return 0;
        }

        private static ScrollViewer AncestorScroll(DependencyObject child, bool horizontal)
        {
            // Starts from the parent and returns the first ScrollViewer that can actually scroll
            // on the requested axis.
            for (DependencyObject parent = Parent(child); parent != null; parent = Parent(parent))
                if (parent is ScrollViewer viewer && (horizontal ? viewer.ScrollableWidth : viewer.ScrollableHeight) > 0)
                    return viewer;
            return null;
        }

        /// <summary>
        /// Content elements such as Run, Hyperlink and Paragraph are not visuals, so their logical
        /// Parent is used. Visuals use the visual tree, and anything else falls back to the logical
        /// tree.
        /// </summary>
        private static DependencyObject Parent(DependencyObject child)
        {
            if (child is FrameworkContentElement content) return content.Parent;
            if (child is Visual or System.Windows.Media.Media3D.Visual3D) return VisualTreeHelper.GetParent(child);
            return LogicalTreeHelper.GetParent(child);
        }

        private static bool IsWord(char character) => char.IsLetterOrDigit(character) || character == '_';

        /// <summary>
        /// One mapped span of display text on a surface. Run is set only for rich-text segments, so
        /// Pointer is valid only for them.
        /// </summary>
        private sealed class Segment
        {
            public readonly Surface Surface;
            public readonly MarkdownSourceMap.TextMap Map;
            public readonly Run Run;
            public int Index;
            public Segment(Surface surface, MarkdownSourceMap.TextMap map, Run run) { Surface = surface; Map = map; Run = run; }
            /// <summary>
            /// Clamps the offset to the map length before counting forward from the run's content
            /// start.
            /// </summary>
            public TextPointer Pointer(int offset) => Run.ContentStart.GetPositionAtOffset(Math.Max(0, Math.Min(Map.Length, offset)), LogicalDirection.Forward);
        }

        private sealed class SelectionPoint
        {
            public readonly Segment Segment;
            public readonly int Offset;
            /// <summary>
            /// Offsets are clamped to 0..Map.Length on construction, so callers may pass
            /// out-of-range values.
            /// </summary>
            public SelectionPoint(Segment segment, int offset) { Segment = segment; Offset = Math.Max(0, Math.Min(segment.Map.Length, offset)); }
            public int CompareTo(SelectionPoint other) => Segment.Index != other.Segment.Index ? Segment.Index.CompareTo(other.Segment.Index) : Offset.CompareTo(other.Offset);
        }

        private abstract class Surface
        {
            public readonly List<Segment> Segments = new List<Segment>();
            public readonly FrameworkElement Element;
            public FrameworkElement HitRegion;
            /// <summary>
            /// The hit region defaults to the element itself until SetHitRegion replaces it.
            /// </summary>
            protected Surface(FrameworkElement element) { Element = HitRegion = element; }
            public abstract SelectionPoint Hit(Point point);
            public abstract void Select(int start, int end);
            public abstract Rect Caret(SelectionPoint point);
        }

        private sealed class RichSurface : Surface
        {
            public readonly RichTextBox TextBox;
            public RichSurface(RichTextBox textBox) : base(textBox) { TextBox = textBox; }

            public override SelectionPoint Hit(Point point) => FromPointer(TextBox.GetPositionFromPoint(point, true));

            /// <summary>
            /// Scans this surface's segments in registration order. A pointer before a run's start
            /// maps to that run's offset 0, a pointer inside a run maps to the text length from the
            /// run start, and a pointer past every run maps to the end of the last.
            /// </summary>
            public SelectionPoint FromPointer(TextPointer pointer)
            {
                if (pointer == null || Segments.Count == 0) return null;
                foreach (var segment in Segments)
                {
                    if (pointer.CompareTo(segment.Run.ContentStart) <= 0) return new SelectionPoint(segment, 0);
                    if (pointer.CompareTo(segment.Run.ContentEnd) <= 0) return new SelectionPoint(segment, new TextRange(segment.Run.ContentStart, pointer).Text.Length);
                }
                return new SelectionPoint(Segments[Segments.Count - 1], Segments[Segments.Count - 1].Map.Length);
            }

            public override void Select(int start, int end)
            {
                if (end <= start)
                {
                    // Places a collapsed caret in the first segment whose source end reaches
                    // start, or in the last segment if none does.
                    var segment = Segments.FirstOrDefault(s => s.Map.SourceEnd(s.Map.Length) >= start) ?? Segments.LastOrDefault();
                    var caret = segment?.Pointer(segment.Map.DisplayOffset(start, false)) ?? TextBox.Document.ContentStart;
                    TextBox.Selection.Select(caret, caret);
                    return;
                }
                TextPointer first = null, last = null;
                foreach (var segment in Segments)
                {
                    // Each segment clips the source range to display offsets. The first non-empty
                    // segment gives the start pointer, and the last non-empty one gives the end
                    // pointer.
                    int s = segment.Map.DisplayOffset(start, false), e = segment.Map.DisplayOffset(end, true);
                    if (e <= s) continue;
                    first ??= segment.Pointer(s);
                    last = segment.Pointer(e);
                }
                // If no segment overlaps the range, the box's own selection collapses to the
                // document start.
                TextBox.Selection.Select(first ?? TextBox.Document.ContentStart, last ?? TextBox.Document.ContentStart);
            }

            public override Rect Caret(SelectionPoint point) => point.Segment.Pointer(point.Offset).GetCharacterRect(LogicalDirection.Forward);
        }

        private sealed class EditorSurface : Surface
        {
            private readonly TextEditor editor;
            public EditorSurface(TextEditor editor) : base(editor) { this.editor = editor; }

            public override SelectionPoint Hit(Point point)
            {
                var view = editor.TextArea.TextView;
                // Converts to text-view coordinates and adds the scroll offset, giving
                // document-space coordinates.
                var local = editor.TranslatePoint(point, view) + view.ScrollOffset;
                view.EnsureVisualLines();
                var first = view.VisualLines.FirstOrDefault();
                var last = view.VisualLines.LastOrDefault();
                // Clamps Y into the rendered visual lines so points above or below snap to the
                // first or last line. Subtracting 0.01 keeps the point inside the last line.
                if (first != null && last != null) local.Y = Math.Max(first.VisualTop, Math.Min(last.VisualTop + last.Height - 0.01, local.Y));
                var position = view.GetPosition(local);
                // If no position is found, falls back to the document start for points above and
                // to the end otherwise.
                int offset = position.HasValue ? editor.Document.GetOffset(position.Value.Location) : (local.Y < 0 ? 0 : editor.Document.TextLength);
                return new SelectionPoint(Segments[0], offset);
            }

            public override void Select(int start, int end)
            {
                var map = Segments[0].Map;
                // A collapsed range yields an empty selection at from, and to never falls below
                // from.
                int from = map.DisplayOffset(start, false), to = end <= start ? from : Math.Max(from, map.DisplayOffset(end, true));
                editor.TextArea.Selection = Selection.Create(editor.TextArea, from, to);
                if (end <= start) editor.CaretOffset = from;
            }

            public override Rect Caret(SelectionPoint point)
            {
                var view = editor.TextArea.TextView;
                var location = editor.Document.GetLocation(point.Offset);
                // Measures the line top in document space, then removes the scroll offset so the
                // result is relative to the visible view.
                var position = view.GetVisualPosition(new TextViewPosition(location), VisualYPosition.LineTop) - view.ScrollOffset;
                return new Rect(view.TranslatePoint(position, editor), new Size(1, view.DefaultLineHeight));
            }
        }

        private sealed class ElementSurface : Surface
        {
            public ElementSurface(FrameworkElement element) : base(element) { }
            /// <summary>
            /// A hit on the left half maps before the placeholder character, and a hit on the right
            /// half maps after it.
            /// </summary>
            public override SelectionPoint Hit(Point point) => new SelectionPoint(Segments[0], point.X < Element.ActualWidth / 2 ? 0 : 1);
            /// <summary>
            /// Draws no selection of its own; the element's source text is still included through
            /// GetRange.
            /// </summary>
            public override void Select(int start, int end) { }
            public override Rect Caret(SelectionPoint point) => new Rect(0, 0, 1, Math.Max(12, Element.ActualHeight));
        }
    }
}
