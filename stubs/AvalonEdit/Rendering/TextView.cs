// Stands in for AvalonEdit's TextView (with the members of the app's modified copy: height map, deferred
// long-line layout, layout window, estimated line heights). It lays out the lines in view (generators,
// then line transformers, then WPF's TextFormatter in the editor's font) and draws, back to front: the
// background renderers, the selection, the text, the caret. Lines are one row tall (the font's line
// height times LineHeight) until laid out; a wrapped line keeps the height it was laid out with, and
// lines inside a folded section or a collapsed section take none. Long lines are laid out when they come
// into view, not deferred.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Utils;

namespace ICSharpCode.AvalonEdit.Rendering
{
    /// <summary>
    /// Everything the view shows is rebuilt on demand. A change of document, text, font, DPI,
    /// spacing, estimate, layout window, scroll offset, folding or collapsed sections calls
    /// InvalidateVisualLines, which marks the visual lines stale and drops the cached hidden-line
    /// ranges. Measure, render and most queries then call EnsureVisualLines, which builds lines
    /// from the visual top of the first line in view down past the viewport's bottom, skipping
    /// hidden lines. A line's height is looked up in this order: zero when hidden, then its
    /// measured height, then the estimate, then one row. When nothing is hidden, measured or
    /// estimated, tops come from line number times row height without a walk over the document. A
    /// query about a line outside the view builds a visual line just for that query and disposes it
    /// afterwards.
    /// </summary>
    public class TextView : FrameworkElement, IScrollInfo, IServiceProvider
    {
        public static readonly DependencyProperty DocumentProperty =
            DependencyProperty.Register("Document", typeof(TextDocument), typeof(TextView),
                new FrameworkPropertyMetadata(OnDocumentChanged));

        private static readonly Brush DefaultSelectionBrush = CreateDefaultSelectionBrush();

        private readonly ObservableCollection<IBackgroundRenderer> backgroundRenderers = new ObservableCollection<IBackgroundRenderer>();
        private readonly ObservableCollection<VisualLineElementGenerator> elementGenerators = new ObservableCollection<VisualLineElementGenerator>();
        private readonly ObservableCollection<IVisualLineTransformer> lineTransformers = new ObservableCollection<IVisualLineTransformer>();
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private ReadOnlyCollection<VisualLine> visualLines = new ReadOnlyCollection<VisualLine>(new List<VisualLine>());
        private Func<DocumentLine, double> lineHeightEstimate;
        private double lineSpacing = 1;
        private Vector scrollOffset;
        private (double Top, double Bottom)? layoutWindow;
        private bool deferredLayoutInProgress;
        private readonly List<CollapsedLineSection> collapsedSections = new List<CollapsedLineSection>();
        // layers in drawing order (back to front), each placed relative to a known layer
        private readonly List<(UIElement Layer, KnownLayer Reference, LayerInsertionPosition Position)> layers = new List<(UIElement, KnownLayer, LayerInsertionPosition)>();
        // heights of lines laid out taller than a row (wrapped, or larger text), by their first document line
        private readonly Dictionary<DocumentLine, double> measuredHeights = new Dictionary<DocumentLine, double>();
        // line numbers (first, last) hidden by folded and collapsed sections; null until worked out again
        private List<(int First, int Last)> hiddenLines;
        // font-dependent values, null until worked out again
        private GlobalTextRunProperties runProperties;
        private TextFormatter formatter;
        private double wideSpaceWidth, defaultLineHeight;
        private Size layoutSize = new Size(double.NaN, double.NaN);
        private bool wordWrap;
        // characters of the longest line; -1 until counted again after a change
        private int longestLine = -1;

        public TextView()
        {
            services[typeof(TextView)] = this;
            TextHorizontalInset = 2;
            ClipToBounds = true;
            elementGenerators.CollectionChanged += GeneratorsChanged;
            lineTransformers.CollectionChanged += (sender, e) => Redraw();
            backgroundRenderers.CollectionChanged += (sender, e) => InvalidateVisual();
        }

        public TextDocument Document {
            get { return (TextDocument)GetValue(DocumentProperty); }
            set { SetValue(DocumentProperty, value); }
        }

        /// <summary>Raised when <see cref="Document"/> is replaced.</summary>
        public event EventHandler DocumentChanged;

        /// <summary>Raised when the visual lines were rebuilt.</summary>
        public event EventHandler VisualLinesChanged;

        /// <summary>Raised when the view scrolled.</summary>
        public event EventHandler ScrollOffsetChanged;

        /// <summary>Raised when a deferred layout starts or ends.</summary>
        public event EventHandler DeferredLayoutChanged;

        private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (TextView)d;
            if (e.OldValue is TextDocument oldDocument)
                oldDocument.Changed -= view.DocumentContentChanged;
            if (e.NewValue is TextDocument newDocument)
                newDocument.Changed += view.DocumentContentChanged;
            view.lineHeightEstimate = null;
            view.longestLine = -1;
            view.measuredHeights.Clear();
            view.InvalidateVisualLines();
            view.DocumentChanged?.Invoke(view, EventArgs.Empty);
        }

        private void DocumentContentChanged(object sender, DocumentChangeEventArgs e)
        {
            longestLine = -1;
            if (measuredHeights.Count > 0)
                foreach (DocumentLine line in measuredHeights.Keys.Where(l => l.IsDeleted).ToList())
                    measuredHeights.Remove(line);
            InvalidateVisualLines();
        }

        private void GeneratorsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (VisualLineElementGenerator generator in e.OldItems) generator.Owner = null;
            if (e.NewItems != null)
                foreach (VisualLineElementGenerator generator in e.NewItems) generator.Owner = this;
            Redraw();
        }

        public IList<IBackgroundRenderer> BackgroundRenderers { get { return backgroundRenderers; } }
        public IList<VisualLineElementGenerator> ElementGenerators { get { return elementGenerators; } }
        public IList<IVisualLineTransformer> LineTransformers { get { return lineTransformers; } }

        /// <summary>Left inset of the text, in device-independent pixels.</summary>
        public double TextHorizontalInset { get; set; }

        /// <summary>Whether a large document measures its lines through a height map (estimated heights).</summary>
        public bool UseLargeDocumentHeightMap { get; set; }

        /// <summary>Whether very long lines are laid out later, off the input path.</summary>
        public bool DeferLongLineLayout { get; set; }

        /// <summary>Whether lines wrap at the view's width (set by the editor's WordWrap).</summary>
        internal bool WordWrap {
            get { return wordWrap; }
            set {
                if (wordWrap == value) return;
                wordWrap = value;
                measuredHeights.Clear();
                Redraw();
            }
        }

        /// <summary>True while a deferred layout has not finished.</summary>
        public bool DeferredLayoutInProgress {
            get { return deferredLayoutInProgress; }
            private set {
                if (deferredLayoutInProgress == value) return;
                deferredLayoutInProgress = value;
                DeferredLayoutChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The error of the last deferred layout, or null.</summary>
        public Exception DeferredLayoutError { get; private set; }

        /// <summary>Switches the current document to the height map, when <see cref="UseLargeDocumentHeightMap"/> is on.</summary>
        public void EnableLargeDocumentHeightMapForCurrentDocument()
        {
            if (!UseLargeDocumentHeightMap || Document == null) return;
            InvalidateVisualLines();
        }

        // ---- font ----

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == TextElement.FontFamilyProperty || e.Property == TextElement.FontSizeProperty
                || e.Property == TextElement.FontStyleProperty || e.Property == TextElement.FontWeightProperty
                || e.Property == TextElement.FontStretchProperty || e.Property == TextElement.ForegroundProperty
                || e.Property == FlowDirectionProperty || e.Property == TextOptions.TextFormattingModeProperty) {
                runProperties = null;
                formatter = null;
                measuredHeights.Clear();
                InvalidateVisualLines();
            }
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            runProperties = null;
            InvalidateVisualLines();
        }

        /// <summary>The editor font's run properties (also measures a column and a row).</summary>
        private GlobalTextRunProperties RunProperties {
            get {
                if (runProperties == null) {
                    var properties = new GlobalTextRunProperties {
                        typeface = this.CreateTypeface(),
                        fontRenderingEmSize = (double)GetValue(TextBlock.FontSizeProperty),
                        foregroundBrush = (Brush)GetValue(TextElement.ForegroundProperty),
                        cultureInfo = CultureInfo.CurrentCulture
                    };
                    properties.PixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                    var x = new FormattedText("x", CultureInfo.CurrentCulture, FlowDirection, properties.typeface,
                        properties.fontRenderingEmSize, Brushes.Black, properties.PixelsPerDip);
                    wideSpaceWidth = Math.Max(1, x.WidthIncludingTrailingWhitespace);
                    defaultLineHeight = Math.Max(1, Math.Ceiling(properties.typeface.FontFamily.LineSpacing * properties.fontRenderingEmSize));
                    runProperties = properties;
                }
                return runProperties;
            }
        }

        /// <summary>
        /// Line spacing: a row is this many times the font's own line height (<see cref="DefaultLineHeight"/>); 1 when not set.
        /// </summary>
        public double LineHeight {
            get { return lineSpacing; }
            set {
                lineSpacing = value > 0 ? value : 1;
                measuredHeights.Clear();
                InvalidateVisualLines();
            }
        }

        /// <summary>Height of a row of the editor's font, in device-independent pixels.</summary>
        public double DefaultLineHeight {
            get {
                GlobalTextRunProperties unused = RunProperties;
                return defaultLineHeight;
            }
        }

        /// <summary>Height of one row as drawn (the font's row times the line spacing).</summary>
        internal double RowHeight { get { return Math.Ceiling(DefaultLineHeight * lineSpacing); } }

        /// <summary>Width of a wide character ("x") of the editor's font, the width of a column.</summary>
        public double WideSpaceWidth {
            get {
                GlobalTextRunProperties unused = RunProperties;
                return wideSpaceWidth;
            }
        }

        /// <summary>Vertical range (document coordinates) outside which lines are only estimated; null lays out all.</summary>
        public (double Top, double Bottom)? LayoutWindow { get { return layoutWindow; } }

        public void SetLayoutWindow((double Top, double Bottom)? window)
        {
            if (layoutWindow.Equals(window)) return;
            layoutWindow = window;
            InvalidateVisualLines();
        }

        /// <summary>Gives each line an estimated height until it is laid out.</summary>
        public void EstimateLineHeights(Func<DocumentLine, double> estimate)
        {
            lineHeightEstimate = estimate;
            measuredHeights.Clear();
            InvalidateVisualLines();
        }

        // ---- heights: hidden lines, measured lines, estimates, rows ----

        /// <summary>The folded sections of the folding managers the view's folding generators show.</summary>
        internal IEnumerable<FoldingSection> FoldedSections()
        {
            foreach (VisualLineElementGenerator generator in elementGenerators)
                if (generator is FoldingElementGenerator folding && folding.FoldingManager != null)
                    foreach (FoldingSection section in folding.FoldingManager.AllFoldings)
                        if (section.IsFolded && section.Length > 0) yield return section;
        }

        private List<(int First, int Last)> HiddenLines()
        {
            if (hiddenLines != null) return hiddenLines;
            var hidden = new List<(int, int)>();
            TextDocument document = Document;
            if (document != null) {
                foreach (CollapsedLineSection section in collapsedSections)
                    if (section.IsCollapsed && !section.Start.IsDeleted && !section.End.IsDeleted)
                        hidden.Add((section.Start.LineNumber, section.End.LineNumber));
                // a folded section shows on its first line; the lines after, up to its end, are hidden
                foreach (FoldingSection section in FoldedSections()) {
                    if (section.EndOffset > document.TextLength) continue;
                    int first = document.GetLineByOffset(section.StartOffset).LineNumber + 1;
                    int last = document.GetLineByOffset(section.EndOffset).LineNumber;
                    if (first <= last) hidden.Add((first, last));
                }
            }
            hiddenLines = hidden;
            return hidden;
        }

        internal bool IsHidden(DocumentLine line)
        {
            foreach (var range in HiddenLines())
                if (line.LineNumber >= range.First && line.LineNumber <= range.Last) return true;
            return false;
        }

        private bool AllRowsAlike {
            get { return lineHeightEstimate == null && measuredHeights.Count == 0 && HiddenLines().Count == 0; }
        }

        private double HeightOf(DocumentLine line)
        {
            if (IsHidden(line)) return 0;
            if (measuredHeights.TryGetValue(line, out double measured)) return measured;
            if (lineHeightEstimate != null) {
                double h = lineHeightEstimate(line);
                if (h > 0 && !double.IsNaN(h) && !double.IsInfinity(h)) return h;
            }
            return RowHeight;
        }

        public Vector ScrollOffset { get { return scrollOffset; } }
        public double HorizontalOffset { get { return scrollOffset.X; } }
        public double VerticalOffset { get { return scrollOffset.Y; } }

        internal void SetScrollOffset(Vector offset)
        {
            if (scrollOffset == offset) return;
            scrollOffset = offset;
            InvalidateVisualLines();
            ((IScrollInfo)this).ScrollOwner?.InvalidateScrollInfo();
            ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---- IScrollInfo: the document is the extent, the view's size the viewport ----

        bool IScrollInfo.CanVerticallyScroll { get; set; }
        bool IScrollInfo.CanHorizontallyScroll { get; set; }
        ScrollViewer IScrollInfo.ScrollOwner { get; set; }
        double IScrollInfo.ExtentWidth { get { return wordWrap ? ActualWidth : Math.Max(ActualWidth, LongestLineWidth()); } }
        double IScrollInfo.ExtentHeight { get { return DocumentHeight; } }
        double IScrollInfo.ViewportWidth { get { return ActualWidth; } }
        double IScrollInfo.ViewportHeight { get { return ActualHeight; } }
        double IScrollInfo.HorizontalOffset { get { return scrollOffset.X; } }
        double IScrollInfo.VerticalOffset { get { return scrollOffset.Y; } }

        /// <summary>The widest line: as many columns as its characters, or as laid out when it is in view.</summary>
        private double LongestLineWidth()
        {
            TextDocument document = Document;
            if (document == null) return 0;
            if (longestLine < 0)
                for (DocumentLine line = document.GetLineByNumber(1); line != null; line = line.NextLine)
                    longestLine = Math.Max(longestLine, line.Length);
            double width = longestLine * WideSpaceWidth;
            if (VisualLinesValid)
                foreach (VisualLine line in visualLines)
                    foreach (TextLine row in line.TextLines)
                        width = Math.Max(width, row.WidthIncludingTrailingWhitespace);
            return TextHorizontalInset + width + WideSpaceWidth;
        }

        void IScrollInfo.SetVerticalOffset(double offset)
        {
            double max = Math.Max(0, DocumentHeight - ActualHeight);
            SetScrollOffset(new Vector(scrollOffset.X, Math.Max(0, Math.Min(max, offset))));
        }

        void IScrollInfo.SetHorizontalOffset(double offset)
        {
            IScrollInfo info = this;
            double max = Math.Max(0, info.ExtentWidth - ActualWidth);
            SetScrollOffset(new Vector(Math.Max(0, Math.Min(max, offset)), scrollOffset.Y));
        }

        private void ScrollBy(double dx, double dy)
        {
            IScrollInfo info = this;
            if (dx != 0) info.SetHorizontalOffset(scrollOffset.X + dx);
            if (dy != 0) info.SetVerticalOffset(scrollOffset.Y + dy);
        }

        void IScrollInfo.LineUp() { ScrollBy(0, -RowHeight); }
        void IScrollInfo.LineDown() { ScrollBy(0, RowHeight); }
        void IScrollInfo.LineLeft() { ScrollBy(-WideSpaceWidth, 0); }
        void IScrollInfo.LineRight() { ScrollBy(WideSpaceWidth, 0); }
        void IScrollInfo.PageUp() { ScrollBy(0, -ActualHeight); }
        void IScrollInfo.PageDown() { ScrollBy(0, ActualHeight); }
        void IScrollInfo.PageLeft() { ScrollBy(-ActualWidth, 0); }
        void IScrollInfo.PageRight() { ScrollBy(ActualWidth, 0); }
        void IScrollInfo.MouseWheelUp() { ScrollBy(0, -3 * RowHeight); }
        void IScrollInfo.MouseWheelDown() { ScrollBy(0, 3 * RowHeight); }
        void IScrollInfo.MouseWheelLeft() { ScrollBy(-3 * WideSpaceWidth, 0); }
        void IScrollInfo.MouseWheelRight() { ScrollBy(3 * WideSpaceWidth, 0); }

        /// <summary>Scrolls a part of a layer into view; requests about the view itself (as on focus) are left alone.</summary>
        Rect IScrollInfo.MakeVisible(Visual visual, Rect rectangle)
        {
            if (rectangle.IsEmpty || visual == null || visual == this || !IsAncestorOf(visual)) return Rect.Empty;
            Rect inView = visual.TransformToAncestor(this).TransformBounds(rectangle);
            MakeVisible(new Rect(inView.X + scrollOffset.X, inView.Y + scrollOffset.Y, inView.Width, inView.Height));
            return rectangle;
        }

        /// <summary>Scrolls so that a rectangle in document coordinates is in view.</summary>
        internal void MakeVisible(Rect rectangle)
        {
            // not laid out yet: there is no viewport to bring anything into
            if (ActualHeight <= 0) return;
            double x = scrollOffset.X, y = scrollOffset.Y;
            if (rectangle.Top < y) y = rectangle.Top;
            else if (rectangle.Bottom > y + ActualHeight) y = Math.Min(rectangle.Top, rectangle.Bottom - ActualHeight);
            if (!wordWrap) {
                if (rectangle.Left < x + TextHorizontalInset) x = Math.Max(0, rectangle.Left - TextHorizontalInset);
                else if (rectangle.Right > x + ActualWidth) x = rectangle.Right - ActualWidth + WideSpaceWidth;
            }
            SetScrollOffset(new Vector(Math.Max(0, x), Math.Max(0, y)));
        }

        /// <summary>Height of the whole document as laid out.</summary>
        public double DocumentHeight {
            get {
                TextDocument document = Document;
                if (document == null) return 0;
                if (AllRowsAlike) return document.LineCount * RowHeight;
                double sum = 0;
                for (DocumentLine line = document.GetLineByNumber(1); line != null; line = line.NextLine)
                    sum += HeightOf(line);
                return sum;
            }
        }

        public double GetVisualTopByDocumentLine(int line)
        {
            TextDocument document = Document;
            if (document == null) throw new InvalidOperationException("There is no document assigned to the TextView");
            if (AllRowsAlike) return (line - 1) * RowHeight;
            double top = 0;
            for (DocumentLine l = document.GetLineByNumber(1); l != null && l.LineNumber < line; l = l.NextLine)
                top += HeightOf(l);
            return top;
        }

        public DocumentLine GetDocumentLineByVisualTop(double visualTop)
        {
            TextDocument document = Document;
            if (document == null) throw new InvalidOperationException("There is no document assigned to the TextView");
            if (AllRowsAlike)
                return document.GetLineByNumber(Math.Max(1, Math.Min(document.LineCount, (int)(visualTop / RowHeight) + 1)));
            double top = 0;
            DocumentLine line = document.GetLineByNumber(1);
            while (line.NextLine != null) {
                double height = HeightOf(line);
                if (visualTop < top + height) break;
                top += height;
                line = line.NextLine;
            }
            return VisualStart(line);
        }

        /// <summary>The line whose visual line shows <paramref name="line"/> (the line itself unless it is hidden in a fold).</summary>
        private DocumentLine VisualStart(DocumentLine line)
        {
            TextDocument document = Document;
            while (line.LineNumber > 1 && IsHidden(line))
                line = document.GetLineByNumber(line.LineNumber - 1);
            return line;
        }

        // ---- visual lines ----

        public bool VisualLinesValid { get; private set; }

        public ReadOnlyCollection<VisualLine> VisualLines {
            get {
                // AvalonEdit throws its own VisualLinesInvalidException here, which does not
                // derive from InvalidOperationException, so code that catches one of the two types
                // behaves differently under this stub.
                if (!VisualLinesValid) throw new InvalidOperationException("Visual lines are not valid; call EnsureVisualLines.");
                return visualLines;
            }
        }

        private double LayoutWidth {
            get {
                double width = !double.IsNaN(layoutSize.Width) && !double.IsInfinity(layoutSize.Width) ? layoutSize.Width : ActualWidth;
                return Math.Max(1, width - TextHorizontalInset);
            }
        }

        private double LayoutHeight {
            get { return !double.IsNaN(layoutSize.Height) ? layoutSize.Height : ActualHeight; }
        }

        /// <summary>Builds the visual lines of the viewport (or of the layout window) if they are not valid.</summary>
        public void EnsureVisualLines()
        {
            if (VisualLinesValid) return;
            foreach (VisualLine old in visualLines) old.Dispose();
            var lines = new List<VisualLine>();
            TextDocument document = Document;
            if (document != null) {
                double from = layoutWindow.HasValue ? layoutWindow.Value.Top : scrollOffset.Y;
                double to = layoutWindow.HasValue ? layoutWindow.Value.Bottom : scrollOffset.Y + Math.Max(LayoutHeight, RowHeight);
                DocumentLine line = GetDocumentLineByVisualTop(Math.Max(0, from));
                double top = GetVisualTopByDocumentLine(line.LineNumber);
                while (line != null && top <= to) {
                    VisualLine visual = BuildVisualLine(line, top);
                    lines.Add(visual);
                    top += visual.Height;
                    line = visual.LastDocumentLine.NextLine;
                    while (line != null && IsHidden(line)) line = line.NextLine;
                }
            }
            visualLines = lines.AsReadOnly();
            VisualLinesValid = true;
            ((IScrollInfo)this).ScrollOwner?.InvalidateScrollInfo();
            VisualLinesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void InvalidateVisualLines()
        {
            VisualLinesValid = false;
            hiddenLines = null;
            InvalidateMeasure();
            InvalidateVisual();
        }

        /// <summary>Lays out one visual line: elements, transformers, then rows.</summary>
        private VisualLine BuildVisualLine(DocumentLine firstLine, double top)
        {
            var visual = new VisualLine(this, firstLine, top);
            var source = new LineSource(this, visual);
            GlobalTextRunProperties properties = RunProperties;
            var generators = elementGenerators.ToList();
            foreach (VisualLineElementGenerator generator in generators) generator.StartGeneration(source);
            List<VisualLineElement> elements;
            try {
                elements = visual.ConstructElements(generators, properties);
            } finally {
                foreach (VisualLineElementGenerator generator in generators) generator.FinishGeneration();
            }
            foreach (IVisualLineTransformer transformer in lineTransformers.ToList())
                transformer.Transform(source, elements);

            if (formatter == null) formatter = TextFormatter.Create(TextOptions.GetTextFormattingMode(this));
            TextArea area = GetService(typeof(TextArea)) as TextArea;
            var paragraph = new LineParagraphProperties {
                defaultRun = properties,
                flowDirection = FlowDirection,
                wrapping = wordWrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                tab = (area?.Options?.IndentationSize ?? 4) * WideSpaceWidth,
                lineHeight = lineHeightEstimate == null ? RowHeight : double.NaN
            };
            double width = wordWrap ? LayoutWidth : 32000;
            var rows = new List<TextLine>();
            int column = 0;
            TextLineBreak lineBreak = null;
            while (true) {
                TextLine row = formatter.FormatLine(source, column, width, paragraph, lineBreak);
                rows.Add(row);
                column += row.Length;
                if (column > visual.VisualLength || row.Length == 0) break;
                lineBreak = row.GetTextLineBreak();
            }
            visual.SetTextLines(rows);

            double expected = lineHeightEstimate == null ? RowHeight : HeightOfUnmeasured(firstLine);
            if (Math.Abs(visual.Height - expected) > 0.01) measuredHeights[firstLine] = visual.Height;
            else measuredHeights.Remove(firstLine);
            return visual;
        }

        private double HeightOfUnmeasured(DocumentLine line)
        {
            double h = lineHeightEstimate(line);
            return h > 0 && !double.IsNaN(h) && !double.IsInfinity(h) ? h : RowHeight;
        }

        public VisualLine GetVisualLine(int documentLineNumber)
        {
            if (!VisualLinesValid) return null;
            foreach (VisualLine line in visualLines)
                if (line.FirstDocumentLine.LineNumber <= documentLineNumber && line.LastDocumentLine.LineNumber >= documentLineNumber)
                    return line;
            return null;
        }

        /// <summary>The visual line that shows a document line: one in view, or one laid out for the asking.</summary>
        private VisualLine GetOrBuildVisualLine(DocumentLine line, out bool built)
        {
            EnsureVisualLines();
            VisualLine shown = GetVisualLine(line.LineNumber);
            built = shown == null;
            if (shown != null) return shown;
            DocumentLine start = VisualStart(line);
            return BuildVisualLine(start, GetVisualTopByDocumentLine(start.LineNumber));
        }

        /// <summary>Works something out on the visual line of a document line; a line laid out only for this is let go after.</summary>
        private T OnVisualLine<T>(DocumentLine line, Func<VisualLine, T> work)
        {
            VisualLine visual = GetOrBuildVisualLine(line, out bool built);
            try {
                return work(visual);
            } finally {
                if (built) visual.Dispose();
            }
        }

        public VisualLine GetVisualLineFromVisualTop(double visualTop)
        {
            EnsureVisualLines();
            foreach (VisualLine line in visualLines)
                if (visualTop >= line.VisualTop && visualTop < line.VisualTop + line.Height)
                    return line;
            if (Document == null || visualTop < 0 || visualTop >= DocumentHeight) return null;
            return GetOrBuildVisualLine(GetDocumentLineByVisualTop(visualTop), out bool built);
        }

        /// <summary>The text position at a point in document coordinates, or null outside the text.</summary>
        public TextViewPosition? GetPosition(Point visualPosition)
        {
            TextDocument document = Document;
            if (document == null || visualPosition.Y < 0 || visualPosition.Y > DocumentHeight) return null;
            int offset = GetOffset(visualPosition);
            return new TextViewPosition(document.GetLocation(offset));
        }

        /// <summary>The offset nearest to a point in document coordinates (above or below the text: its first or last line).</summary>
        internal int GetOffset(Point visualPosition)
        {
            TextDocument document = Document;
            double y = Math.Max(0, Math.Min(DocumentHeight - 0.5, visualPosition.Y));
            return OnVisualLine(GetDocumentLineByVisualTop(y), line => {
                int column = line.GetVisualColumn(new Point(visualPosition.X, Math.Max(line.VisualTop, Math.Min(y, line.VisualTop + line.Height - 0.5))));
                return line.StartOffset + line.GetRelativeOffset(column);
            });
        }

        /// <summary>The element drawn at a point in document coordinates (in view), or null.</summary>
        internal VisualLineElement GetElementAt(Point visualPosition)
        {
            EnsureVisualLines();
            foreach (VisualLine line in visualLines)
                if (visualPosition.Y >= line.VisualTop && visualPosition.Y < line.VisualTop + line.Height)
                    return line.GetElementAt(visualPosition);
            return null;
        }

        /// <summary>Where a text position is drawn, in document coordinates.</summary>
        public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode)
        {
            TextDocument document = Document;
            if (document == null) throw new InvalidOperationException("There is no document assigned to the TextView");
            return GetVisualPosition(document.GetOffset(position.Location), yPositionMode);
        }

        internal Point GetVisualPosition(int offset, VisualYPosition yPositionMode)
        {
            return OnVisualLine(Document.GetLineByOffset(offset),
                line => line.GetVisualPosition(line.GetVisualColumn(offset - line.StartOffset), yPositionMode));
        }

        // ---- redraw ----

        public void Redraw()
        {
            InvalidateVisualLines();
        }

        /// <summary>
        /// This stub ignores both the line and the priority and invalidates every visual line at
        /// once. AvalonEdit's Redraw overloads that take a part of the document and a priority drop
        /// only the visual lines of that part and schedule the redraw at the given priority.
        /// </summary>
        public void Redraw(DocumentLine line, DispatcherPriority redrawPriority)
        {
            InvalidateVisualLines();
        }

        /// <summary>
        /// This stub ignores knownLayer and redraws the whole view. In AvalonEdit only the layer
        /// that was named is invalidated.
        /// </summary>
        public void InvalidateLayer(KnownLayer knownLayer)
        {
            InvalidateVisual();
        }

        /// <summary>Hides the lines from <paramref name="start"/> to <paramref name="end"/> until the section is uncollapsed.</summary>
        public CollapsedLineSection CollapseLines(DocumentLine start, DocumentLine end)
        {
            if (start == null) throw new ArgumentNullException("start");
            if (end == null) throw new ArgumentNullException("end");
            if (start.LineNumber > end.LineNumber) throw new ArgumentException("start must come before end");
            var section = new CollapsedLineSection(this, start, end);
            collapsedSections.Add(section);
            InvalidateVisualLines();
            return section;
        }

        internal void RemoveCollapsedSection(CollapsedLineSection section)
        {
            if (collapsedSections.Remove(section))
                InvalidateVisualLines();
        }

        /// <summary>Draws the background renderers of one layer.</summary>
        public void RenderBackground(DrawingContext drawingContext, KnownLayer layer)
        {
            EnsureVisualLines();
            foreach (IBackgroundRenderer renderer in backgroundRenderers.ToList())
                if (renderer.Layer == layer)
                    renderer.Draw(this, drawingContext);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            EnsureVisualLines();
            // transparent, so that clicks on empty parts of the view still reach the text area
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            TextArea area = GetService(typeof(TextArea)) as TextArea;
            RenderBackground(drawingContext, KnownLayer.Background);
            if (area != null && !area.Selection.IsEmpty) {
                var builder = new BackgroundGeometryBuilder { AlignToWholePixels = true };
                foreach (SelectionSegment segment in area.Selection.Segments)
                    builder.AddSegment(this, segment);
                Geometry geometry = builder.CreateGeometry();
                if (geometry != null)
                    drawingContext.DrawGeometry(area.SelectionBrush ?? DefaultSelectionBrush, area.SelectionBorder, geometry);
            }
            RenderBackground(drawingContext, KnownLayer.Selection);
            var origin = new Point(TextHorizontalInset - scrollOffset.X, 0);
            foreach (VisualLine line in visualLines) {
                origin.Y = line.VisualTop - scrollOffset.Y;
                foreach (TextLine row in line.TextLines) {
                    row.Draw(drawingContext, origin, InvertAxes.None);
                    origin.Y += row.Height;
                }
            }
            RenderBackground(drawingContext, KnownLayer.Text);
            // In AvalonEdit the caret is drawn by a separate caret layer that blinks. This stub
            // draws a steady one-pixel-wide bar itself, and only while the caret's line is among
            // the lines in view and the text area has keyboard focus.
            if (area != null && area.IsKeyboardFocusWithin && area.DefaultCaret().IsVisible && Document != null
                && GetVisualLine(area.DefaultCaret().Line) != null) {
                Point top = GetVisualPosition(area.DefaultCaret().Offset, VisualYPosition.LineTop);
                Point bottom = GetVisualPosition(area.DefaultCaret().Offset, VisualYPosition.LineBottom);
                Brush brush = area.DefaultCaret().CaretBrush ?? (Brush)GetValue(TextElement.ForegroundProperty);
                drawingContext.DrawRectangle(brush, null, new Rect(top.X - scrollOffset.X, top.Y - scrollOffset.Y, 1, bottom.Y - top.Y));
            }
            RenderBackground(drawingContext, KnownLayer.Caret);
        }

        private static Brush CreateDefaultSelectionBrush()
        {
            var brush = new SolidColorBrush(SystemColors.HighlightColor) { Opacity = 0.4 };
            brush.Freeze();
            return brush;
        }

        // ---- layers ----

        /// <summary>Adds an element that covers the view, below, in place of or above a known layer.</summary>
        public void InsertLayer(UIElement layer, KnownLayer referencedLayer, LayerInsertionPosition position)
        {
            if (layer == null) throw new ArgumentNullException("layer");
            int index = layers.FindLastIndex(l => l.Reference < referencedLayer || (l.Reference == referencedLayer && position >= l.Position)) + 1;
            layers.Insert(index, (layer, referencedLayer, position));
            AddVisualChild(layer);
            InvalidateMeasure();
        }

        protected override int VisualChildrenCount { get { return layers.Count; } }

        protected override Visual GetVisualChild(int index)
        {
            return layers[index].Layer;
        }

        /// <summary>Lays the lines in view out for the size given; an unbounded height lays out the whole document.</summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var layer in layers)
                layer.Layer.Measure(availableSize);
            if (!availableSize.Width.IsClose(layoutSize.Width) || !availableSize.Height.IsClose(layoutSize.Height)) {
                if (wordWrap && !availableSize.Width.IsClose(layoutSize.Width)) measuredHeights.Clear();
                layoutSize = availableSize;
                VisualLinesValid = false;
            }
            if (Document != null && !double.IsInfinity(availableSize.Height)) {
                // the text may have become shorter than where the view was scrolled to
                double maxY = Math.Max(0, DocumentHeight - availableSize.Height);
                if (scrollOffset.Y > maxY) {
                    scrollOffset.Y = maxY;
                    VisualLinesValid = false;
                }
            }
            EnsureVisualLines();
            double width = double.IsInfinity(availableSize.Width) ? LongestLineWidth() : 0;
            double height = double.IsInfinity(availableSize.Height) ? DocumentHeight : 0;
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var layer in layers)
                layer.Layer.Arrange(new Rect(finalSize));
            return finalSize;
        }

        // ---- services ----

        internal void AddService(Type serviceType, object service)
        {
            services[serviceType] = service;
        }

        public object GetService(Type serviceType)
        {
            return services.TryGetValue(serviceType, out object service) ? service : null;
        }

        /// <summary>Feeds a visual line's elements to the TextFormatter, one run from each element.</summary>
        private sealed class LineSource : TextSource, ITextRunConstructionContext
        {
            private readonly TextView view;
            private readonly VisualLine line;

            internal LineSource(TextView view, VisualLine line)
            {
                this.view = view;
                this.line = line;
            }

            public TextDocument Document { get { return view.Document; } }
            public TextView TextView { get { return view; } }
            public VisualLine VisualLine { get { return line; } }

            public override TextRun GetTextRun(int textSourceCharacterIndex)
            {
                foreach (VisualLineElement element in line.Elements)
                    if (textSourceCharacterIndex >= element.VisualColumn && textSourceCharacterIndex < element.VisualColumn + element.VisualLength)
                        return element.CreateTextRun(textSourceCharacterIndex, this);
                return new TextEndOfParagraph(1);
            }

            /// <summary>
            /// The formatter always receives no preceding text here. AvalonEdit's text source asks
            /// the element at that index for the text before it, and that preceding text can affect
            /// shaping and line breaking across element boundaries.
            /// </summary>
            public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int textSourceCharacterIndexLimit)
            {
                return new TextSpan<CultureSpecificCharacterBufferRange>(0,
                    new CultureSpecificCharacterBufferRange(CultureInfo.CurrentCulture, CharacterBufferRange.Empty));
            }

            public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int textSourceCharacterIndex)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>The paragraph settings of a visual line: the editor font, wrapping, tab width and row height.</summary>
        private sealed class LineParagraphProperties : TextParagraphProperties
        {
            internal TextRunProperties defaultRun;
            internal FlowDirection flowDirection;
            internal TextWrapping wrapping;
            internal double tab;
            internal double lineHeight;

            public override FlowDirection FlowDirection { get { return flowDirection; } }
            public override TextAlignment TextAlignment { get { return TextAlignment.Left; } }
            public override double LineHeight { get { return lineHeight; } }
            public override bool FirstLineInParagraph { get { return false; } }
            public override TextRunProperties DefaultTextRunProperties { get { return defaultRun; } }
            public override TextWrapping TextWrapping { get { return wrapping; } }
            public override TextMarkerProperties TextMarkerProperties { get { return null; } }
            public override double Indent { get { return 0; } }
            public override double DefaultIncrementalTab { get { return tab; } }
        }
    }
}
