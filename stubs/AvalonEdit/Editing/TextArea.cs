// Stands in for AvalonEdit's TextArea (with the members of the app's modified copy: default caret and
// caret list, caret events, context menu generator, caret description, large-document clipboard
// safety). A plain WPF control: it holds the document, caret, selection and margins, keeps caret and
// selection in step with document changes and raises its events; it draws nothing itself.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea : Control, IServiceProvider
    {
        public static readonly DependencyProperty DocumentProperty =
            TextView.DocumentProperty.AddOwner(typeof(TextArea), new FrameworkPropertyMetadata(OnDocumentChanged));

        public static readonly DependencyProperty OptionsProperty =
            DependencyProperty.Register("Options", typeof(TextEditorOptions), typeof(TextArea),
                new FrameworkPropertyMetadata(null));

        private readonly TextView textView;
        private readonly Caret caret;
        private readonly ObservableCollection<UIElement> leftMargins = new ObservableCollection<UIElement>();
        private Selection selection;

        public TextArea() : this(new TextView()) { }

        protected TextArea(TextView textView)
        {
            this.textView = textView ?? throw new ArgumentNullException("textView");
            caret = new Caret(this);
            selection = new Selection(this, 0, 0);
            textView.AddService(typeof(TextArea), this);
            leftMargins.CollectionChanged += LeftMarginsChanged;
            Options = new TextEditorOptions();
            Focusable = true;
            // the margins stand left of the text view, side by side
            AddVisualChild(textView);
        }

        protected override int VisualChildrenCount { get { return leftMargins.Count + 1; } }

        protected override Visual GetVisualChild(int index)
        {
            return index < leftMargins.Count ? (Visual)leftMargins[index] : textView;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            double width = 0, height = 0;
            foreach (UIElement margin in leftMargins) {
                margin.Measure(new Size(double.PositiveInfinity, constraint.Height));
                width += margin.DesiredSize.Width;
                height = Math.Max(height, margin.DesiredSize.Height);
            }
            textView.Measure(new Size(Math.Max(0, constraint.Width - width), constraint.Height));
            return new Size(width + textView.DesiredSize.Width, Math.Max(height, textView.DesiredSize.Height));
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            double x = 0;
            foreach (UIElement margin in leftMargins) {
                margin.Arrange(new Rect(x, 0, margin.DesiredSize.Width, arrangeSize.Height));
                x += margin.DesiredSize.Width;
            }
            textView.Arrange(new Rect(x, 0, Math.Max(0, arrangeSize.Width - x), arrangeSize.Height));
            return arrangeSize;
        }

        public TextDocument Document {
            get { return (TextDocument)GetValue(DocumentProperty); }
            set { SetValue(DocumentProperty, value); }
        }

        public TextEditorOptions Options {
            get { return (TextEditorOptions)GetValue(OptionsProperty); }
            set { SetValue(OptionsProperty, value); }
        }

        public TextView TextView { get { return textView; } }

        /// <summary>The margins left of the text (line numbers, folding); each is given the text view.</summary>
        public ObservableCollection<UIElement> LeftMargins { get { return leftMargins; } }

        /// <summary>Raised when <see cref="Document"/> is replaced.</summary>
        public event EventHandler DocumentChanged;

        public event EventHandler SelectionChanged;

        /// <summary>Raised when the caret moves, or the caret list changes.</summary>
        public event Action TACaretPositionChanged;

        /// <summary>Raised when the current query range should be worked out again (after the text changed).</summary>
        public event Action CurrentQueryRefreshRequested;

        /// <summary>Raised after text was typed into the area.</summary>
        public event TextCompositionEventHandler TextEntered;

        /// <summary>Asked for the context menu when one is about to open; the first non-null menu is shown.</summary>
        public event Func<ContextMenu> ContextMenuGenerator;

        /// <summary>The main caret.</summary>
        public Caret DefaultCaret()
        {
            return caret;
        }

        /// <summary>All carets of the area (only the default caret here).</summary>
        public IEnumerable<Caret> Carets {
            get { yield return caret; }
        }

        public Selection Selection {
            get { return selection; }
            set {
                if (value == null) throw new ArgumentNullException("value");
                if (value.TextArea != this) throw new ArgumentException("Cannot use a Selection instance that belongs to another text area.");
                if (value.StartOffset == selection.StartOffset && value.EndOffset == selection.EndOffset) return;
                selection = value;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void ClearSelection()
        {
            Selection = new Selection(this, caret.Offset, caret.Offset);
        }

        public Brush SelectionBrush { get; set; }
        public Brush SelectionForeground { get; set; }
        public Pen SelectionBorder { get; set; }

        /// <summary>Whether typing is refused (set by the editor's IsReadOnly).</summary>
        internal bool IsReadOnly { get; set; }

        /// <summary>Whether copying a large document's text is guarded (so a huge clipboard copy is not made by accident).</summary>
        public bool EnableLargeDocumentClipboardSafety { get; set; }

        /// <summary>The caret position as shown in the status bar: line and column, and the selected length if any.</summary>
        public string CaretDescription {
            get {
                TextLocation location = caret.Location;
                string text = string.Format(CultureInfo.CurrentCulture, "Ln {0}, Col {1}", location.Line, location.Column);
                if (!selection.IsEmpty)
                    text += string.Format(CultureInfo.CurrentCulture, " ({0} selected)", selection.Length);
                return text;
            }
        }

        /// <summary>Hides the mouse cursor over the text and the caret (for read-only log views).</summary>
        public void HideCursor()
        {
            caret.Hide();
            Cursor = Cursors.Arrow;
        }

        /// <summary>Lets go of the document and handlers before the area is removed, so its memory can be reclaimed.</summary>
        public void ReleaseLifetimeResourcesForRemoval()
        {
            ContextMenuGenerator = null;
            TACaretPositionChanged = null;
            CurrentQueryRefreshRequested = null;
            textView.BackgroundRenderers.Clear();
            textView.LineTransformers.Clear();
            textView.ElementGenerators.Clear();
            ClearValue(DocumentProperty);
        }

        /// <summary>Replaces the text of <paramref name="segment"/> and puts the caret after the new text.</summary>
        public void ReplaceSegmentWithText(ISegment segment, string text)
        {
            if (segment == null) throw new ArgumentNullException("segment");
            if (text == null) throw new ArgumentNullException("text");
            TextDocument document = Document;
            if (document == null) throw new InvalidOperationException("The text area has no document.");
            int start = segment.Offset;
            document.Replace(start, segment.Length, text);
            caret.Offset = start + text.Length;
            ClearSelection();
        }

        internal void OnCaretPositionChanged()
        {
            TACaretPositionChanged?.Invoke();
        }

        internal void BringOffsetIntoView(int offset)
        {
            TextDocument document = Document;
            if (document == null) return;
            int line = document.GetLineByOffset(Math.Min(offset, document.TextLength)).LineNumber;
            double top = textView.GetVisualTopByDocumentLine(line);
            BringIntoView(new Rect(0, top, 1, textView.LineHeight));
        }

        /// <summary>Replaces the selection (or inserts at the caret) with typed text.</summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            TextDocument document = Document;
            if (e.Handled || IsReadOnly || document == null || string.IsNullOrEmpty(e.Text) || e.Text == "\x1b" || e.Text == "\b") return;
            ISegment range = selection.SurroundingSegment;
            int start = range != null ? range.Offset : caret.Offset;
            document.Replace(start, range != null ? range.Length : 0, e.Text);
            caret.Offset = start + e.Text.Length;
            ClearSelection();
            e.Handled = true;
            TextEntered?.Invoke(this, e);
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            Func<ContextMenu> generator = ContextMenuGenerator;
            if (generator != null) {
                foreach (Func<ContextMenu> each in generator.GetInvocationList()) {
                    ContextMenu menu = each();
                    if (menu != null) {
                        ContextMenu = menu;
                        break;
                    }
                }
            }
            base.OnContextMenuOpening(e);
        }

        private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var area = (TextArea)d;
            if (e.OldValue is TextDocument oldDocument)
                oldDocument.Changed -= area.DocumentContentChanged;
            if (e.NewValue is TextDocument newDocument)
                newDocument.Changed += area.DocumentContentChanged;
            area.textView.Document = (TextDocument)e.NewValue;
            area.caret.Reset();
            area.selection = new Selection(area, 0, 0);
            area.DocumentChanged?.Invoke(area, EventArgs.Empty);
            area.OnCaretPositionChanged();
        }

        private void DocumentContentChanged(object sender, DocumentChangeEventArgs e)
        {
            if (!selection.IsEmpty) {
                int start = TextSegment.MoveOffset(selection.StartOffset, e.Offset, e.RemovalLength, e.InsertionLength, false);
                int end = TextSegment.MoveOffset(selection.EndOffset, e.Offset, e.RemovalLength, e.InsertionLength, true);
                Selection = new Selection(this, start, end);
            }
            caret.OnDocumentChanged(e);
            // the text around the caret changed, so the range of the current query may have too
            CurrentQueryRefreshRequested?.Invoke();
        }

        private void LeftMarginsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (UIElement margin in e.OldItems) {
                    if (margin is ITextViewConnect connect) connect.RemoveFromTextView(textView);
                    RemoveVisualChild(margin);
                }
            if (e.NewItems != null)
                foreach (UIElement margin in e.NewItems) {
                    AddVisualChild(margin);
                    if (margin is ITextViewConnect connect) connect.AddToTextView(textView);
                }
            InvalidateMeasure();
        }

        public object GetService(Type serviceType)
        {
            return textView.GetService(serviceType);
        }
    }
}
