// Stands in for AvalonEdit's TextView (with the members of the app's modified copy: height map, deferred
// long-line layout, layout window, estimated line heights). No rendering engine: it holds the document,
// the renderers and generators the app registers, and lays lines out top to bottom, each line as tall as
// its estimate or the default line height, each character as wide as a wide space.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public class TextView : FrameworkElement, IScrollInfo, IServiceProvider
    {
        public static readonly DependencyProperty DocumentProperty =
            DependencyProperty.Register("Document", typeof(TextDocument), typeof(TextView),
                new FrameworkPropertyMetadata(OnDocumentChanged));

        private readonly ObservableCollection<IBackgroundRenderer> backgroundRenderers = new ObservableCollection<IBackgroundRenderer>();
        private readonly ObservableCollection<VisualLineElementGenerator> elementGenerators = new ObservableCollection<VisualLineElementGenerator>();
        private readonly ObservableCollection<IVisualLineTransformer> lineTransformers = new ObservableCollection<IVisualLineTransformer>();
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private ReadOnlyCollection<VisualLine> visualLines = new ReadOnlyCollection<VisualLine>(new List<VisualLine>());
        private Func<DocumentLine, double> lineHeightEstimate;
        private double? lineHeight;
        private Vector scrollOffset;
        private (double Top, double Bottom)? layoutWindow;
        private bool deferredLayoutInProgress;
        private readonly List<CollapsedLineSection> collapsedSections = new List<CollapsedLineSection>();
        // layers in drawing order (back to front), each placed relative to a known layer
        private readonly List<(UIElement Layer, KnownLayer Reference, LayerInsertionPosition Position)> layers = new List<(UIElement, KnownLayer, LayerInsertionPosition)>();

        public TextView()
        {
            services[typeof(TextView)] = this;
            TextHorizontalInset = 2;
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
            view.InvalidateVisualLines();
            view.DocumentChanged?.Invoke(view, EventArgs.Empty);
        }

        private void DocumentContentChanged(object sender, DocumentChangeEventArgs e)
        {
            InvalidateVisualLines();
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

        /// <summary>Height of a line when set; otherwise the default line height.</summary>
        public double LineHeight {
            get { return lineHeight ?? DefaultLineHeight; }
            set {
                lineHeight = value > 0 ? value : (double?)null;
                InvalidateVisualLines();
            }
        }

        public double DefaultLineHeight {
            get {
                double size = (double)GetValue(TextBlock.FontSizeProperty);
                return Math.Ceiling(size * 1.3);
            }
        }

        /// <summary>Width of a wide space, the width of a column.</summary>
        public double WideSpaceWidth {
            get { return (double)GetValue(TextBlock.FontSizeProperty) * 0.6; }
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
            InvalidateVisualLines();
        }

        private double HeightOf(DocumentLine line)
        {
            foreach (CollapsedLineSection section in collapsedSections)
                if (section.Hides(line)) return 0;
            if (lineHeightEstimate != null) {
                double h = lineHeightEstimate(line);
                if (h > 0 && !double.IsNaN(h) && !double.IsInfinity(h)) return h;
            }
            return LineHeight;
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
        double IScrollInfo.ExtentWidth { get { return Math.Max(ActualWidth, LongestLineWidth()); } }
        double IScrollInfo.ExtentHeight { get { return DocumentHeight; } }
        double IScrollInfo.ViewportWidth { get { return ActualWidth; } }
        double IScrollInfo.ViewportHeight { get { return ActualHeight; } }
        double IScrollInfo.HorizontalOffset { get { return scrollOffset.X; } }
        double IScrollInfo.VerticalOffset { get { return scrollOffset.Y; } }

        private double LongestLineWidth()
        {
            TextDocument document = Document;
            if (document == null) return 0;
            int longest = 0;
            for (DocumentLine line = document.GetLineByNumber(1); line != null; line = line.NextLine)
                longest = Math.Max(longest, line.Length);
            return TextHorizontalInset + longest * WideSpaceWidth;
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

        void IScrollInfo.LineUp() { ScrollBy(0, -LineHeight); }
        void IScrollInfo.LineDown() { ScrollBy(0, LineHeight); }
        void IScrollInfo.LineLeft() { ScrollBy(-WideSpaceWidth, 0); }
        void IScrollInfo.LineRight() { ScrollBy(WideSpaceWidth, 0); }
        void IScrollInfo.PageUp() { ScrollBy(0, -ActualHeight); }
        void IScrollInfo.PageDown() { ScrollBy(0, ActualHeight); }
        void IScrollInfo.PageLeft() { ScrollBy(-ActualWidth, 0); }
        void IScrollInfo.PageRight() { ScrollBy(ActualWidth, 0); }
        void IScrollInfo.MouseWheelUp() { ScrollBy(0, -3 * LineHeight); }
        void IScrollInfo.MouseWheelDown() { ScrollBy(0, 3 * LineHeight); }
        void IScrollInfo.MouseWheelLeft() { ScrollBy(-3 * WideSpaceWidth, 0); }
        void IScrollInfo.MouseWheelRight() { ScrollBy(3 * WideSpaceWidth, 0); }

        Rect IScrollInfo.MakeVisible(Visual visual, Rect rectangle)
        {
            if (rectangle.Top < scrollOffset.Y) ScrollBy(0, rectangle.Top - scrollOffset.Y);
            else if (rectangle.Bottom > scrollOffset.Y + ActualHeight) ScrollBy(0, rectangle.Bottom - scrollOffset.Y - ActualHeight);
            return rectangle;
        }

        /// <summary>Height of the whole document as laid out.</summary>
        public double DocumentHeight {
            get {
                TextDocument document = Document;
                if (document == null) return 0;
                if (lineHeightEstimate == null && collapsedSections.Count == 0) return document.LineCount * LineHeight;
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
            if (lineHeightEstimate == null && collapsedSections.Count == 0) return (line - 1) * LineHeight;
            double top = 0;
            for (DocumentLine l = document.GetLineByNumber(1); l != null && l.LineNumber < line; l = l.NextLine)
                top += HeightOf(l);
            return top;
        }

        public DocumentLine GetDocumentLineByVisualTop(double visualTop)
        {
            TextDocument document = Document;
            if (document == null) throw new InvalidOperationException("There is no document assigned to the TextView");
            double top = 0;
            DocumentLine line = document.GetLineByNumber(1);
            while (line.NextLine != null) {
                double height = HeightOf(line);
                if (visualTop < top + height) break;
                top += height;
                line = line.NextLine;
            }
            return line;
        }

        // ---- visual lines ----

        public bool VisualLinesValid { get; private set; }

        public ReadOnlyCollection<VisualLine> VisualLines {
            get {
                if (!VisualLinesValid) throw new InvalidOperationException("Visual lines are not valid; call EnsureVisualLines.");
                return visualLines;
            }
        }

        /// <summary>Builds the visual lines of the viewport (or of the layout window) if they are not valid.</summary>
        public void EnsureVisualLines()
        {
            if (VisualLinesValid) return;
            var lines = new List<VisualLine>();
            TextDocument document = Document;
            if (document != null) {
                double top = 0;
                double from = layoutWindow.HasValue ? layoutWindow.Value.Top : scrollOffset.Y;
                double to = layoutWindow.HasValue ? layoutWindow.Value.Bottom : scrollOffset.Y + Math.Max(ActualHeight, LineHeight);
                for (DocumentLine line = document.GetLineByNumber(1); line != null && top <= to; line = line.NextLine) {
                    double height = HeightOf(line);
                    if (height > 0 && top + height >= from)
                        lines.Add(new VisualLine(this, line, line, top, height));
                    top += height;
                }
            }
            visualLines = lines.AsReadOnly();
            VisualLinesValid = true;
            VisualLinesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void InvalidateVisualLines()
        {
            VisualLinesValid = false;
            InvalidateMeasure();
            InvalidateVisual();
        }

        public VisualLine GetVisualLine(int documentLineNumber)
        {
            if (!VisualLinesValid) return null;
            foreach (VisualLine line in visualLines)
                if (line.FirstDocumentLine.LineNumber <= documentLineNumber && line.LastDocumentLine.LineNumber >= documentLineNumber)
                    return line;
            return null;
        }

        public VisualLine GetVisualLineFromVisualTop(double visualTop)
        {
            EnsureVisualLines();
            foreach (VisualLine line in visualLines)
                if (visualTop >= line.VisualTop && visualTop < line.VisualTop + line.Height)
                    return line;
            return null;
        }

        /// <summary>The text position at a point in document coordinates, or null outside the text.</summary>
        public TextViewPosition? GetPosition(Point visualPosition)
        {
            TextDocument document = Document;
            if (document == null || visualPosition.Y < 0 || visualPosition.Y > DocumentHeight) return null;
            DocumentLine line = GetDocumentLineByVisualTop(visualPosition.Y);
            int column = (int)Math.Round((visualPosition.X - TextHorizontalInset) / WideSpaceWidth);
            column = Math.Max(0, Math.Min(line.Length, column));
            return new TextViewPosition(line.LineNumber, column + 1);
        }

        /// <summary>Where a text position is drawn, in document coordinates.</summary>
        public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode)
        {
            double top = GetVisualTopByDocumentLine(position.Line);
            double height = Document == null ? LineHeight : HeightOf(Document.GetLineByNumber(position.Line));
            double y = yPositionMode == VisualYPosition.LineTop || yPositionMode == VisualYPosition.TextTop ? top
                : yPositionMode == VisualYPosition.LineBottom || yPositionMode == VisualYPosition.TextBottom ? top + height
                : top + height / 2;
            return new Point(TextHorizontalInset + (position.Column - 1) * WideSpaceWidth, y);
        }

        // ---- redraw ----

        public void Redraw()
        {
            InvalidateVisualLines();
        }

        public void Redraw(DocumentLine line, DispatcherPriority redrawPriority)
        {
            InvalidateVisualLines();
        }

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
            foreach (IBackgroundRenderer renderer in backgroundRenderers)
                if (renderer.Layer == layer)
                    renderer.Draw(this, drawingContext);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // the layers without an element of their own are drawn here, back to front
            foreach (KnownLayer layer in new[] { KnownLayer.Background, KnownLayer.Selection, KnownLayer.Text, KnownLayer.Caret })
                RenderBackground(drawingContext, layer);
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

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var layer in layers)
                layer.Layer.Measure(availableSize);
            return new Size(0, 0);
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
    }
}
