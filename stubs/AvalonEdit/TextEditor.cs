// Stands in for AvalonEdit's TextEditor: a WPF control around a TextArea, which it shows in a scroll
// viewer inside its border and padding, over its background. It holds the document, options and view
// settings (word wrap, scroll bars, the highlighting definition, whose colours a line transformer gives
// the text), works the selection and caret through the text area and raises TextChanged/DocumentChanged
// where the document changes. ShowLineNumbers is kept but shows no line number margin.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    /// <remarks>Partial: the app's query editor members (its own code) may add to it from src/.</remarks>
    public partial class TextEditor : Control
    {
        public static readonly DependencyProperty DocumentProperty =
            TextArea.DocumentProperty.AddOwner(typeof(TextEditor), new FrameworkPropertyMetadata(OnDocumentChanged));

        public static readonly DependencyProperty OptionsProperty =
            TextArea.OptionsProperty.AddOwner(typeof(TextEditor), new FrameworkPropertyMetadata(OnOptionsChanged));

        public static readonly DependencyProperty SyntaxHighlightingProperty =
            DependencyProperty.Register("SyntaxHighlighting", typeof(IHighlightingDefinition), typeof(TextEditor),
                new FrameworkPropertyMetadata(null, OnSyntaxHighlightingChanged));

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(TextEditor), new FrameworkPropertyMetadata(false, OnIsReadOnlyChanged));

        /// <summary>
        /// In this stub IsModified is only a stored flag that nothing changes or reads, so editing
        /// the text never sets it and clearing it does not mark the undo stack's original state; in
        /// AvalonEdit, editing sets it, and setting it marks or discards the undo stack's
        /// original-file point.
        /// </summary>
        public static readonly DependencyProperty IsModifiedProperty =
            DependencyProperty.Register("IsModified", typeof(bool), typeof(TextEditor), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// In this stub ShowLineNumbers only stores the value, with no change handler, so turning
        /// it on adds nothing to the text area's left margins; in AvalonEdit, setting it adds or
        /// removes a line number margin beside the text.
        /// </summary>
        public static readonly DependencyProperty ShowLineNumbersProperty =
            DependencyProperty.Register("ShowLineNumbers", typeof(bool), typeof(TextEditor), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty WordWrapProperty =
            DependencyProperty.Register("WordWrap", typeof(bool), typeof(TextEditor), new FrameworkPropertyMetadata(false, OnScrollingChanged));

        public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty =
            ScrollViewer.HorizontalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor), new FrameworkPropertyMetadata(ScrollBarVisibility.Visible, OnScrollingChanged));

        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty =
            ScrollViewer.VerticalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor), new FrameworkPropertyMetadata(ScrollBarVisibility.Visible, OnScrollingChanged));

        private readonly TextArea textArea;
        private readonly ScrollViewer scrollViewer;
        private HighlightingColorizer colorizer;

        public TextEditor() : this(new TextArea()) { }

        protected TextEditor(TextArea textArea)
        {
            this.textArea = textArea ?? throw new ArgumentNullException("textArea");
            // the text area scrolls itself (IScrollInfo); the scroll viewer gives it the scroll bars and the wheel
            scrollViewer = new ScrollViewer {
                Content = textArea,
                CanContentScroll = true,
                Focusable = false,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible
            };
            SetValue(OptionsProperty, new TextEditorOptions());
            SetCurrentValue(DocumentProperty, new TextDocument());
            AddVisualChild(scrollViewer);
        }

        protected override int VisualChildrenCount { get { return 1; } }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException("index");
            return scrollViewer;
        }

        private Thickness Chrome {
            get {
                Thickness b = BorderThickness, p = Padding;
                return new Thickness(b.Left + p.Left, b.Top + p.Top, b.Right + p.Right, b.Bottom + p.Bottom);
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            Thickness c = Chrome;
            scrollViewer.Measure(new Size(Math.Max(0, constraint.Width - c.Left - c.Right), Math.Max(0, constraint.Height - c.Top - c.Bottom)));
            return new Size(scrollViewer.DesiredSize.Width + c.Left + c.Right, scrollViewer.DesiredSize.Height + c.Top + c.Bottom);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            Thickness c = Chrome;
            scrollViewer.Arrange(new Rect(c.Left, c.Top, Math.Max(0, arrangeBounds.Width - c.Left - c.Right), Math.Max(0, arrangeBounds.Height - c.Top - c.Bottom)));
            return arrangeBounds;
        }

        /// <summary>The editor's background and border (it has no template of its own).</summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var bounds = new Rect(RenderSize);
            drawingContext.DrawRectangle(Background, null, bounds);
            Thickness b = BorderThickness;
            if (BorderBrush != null && (b.Left > 0 || b.Top > 0 || b.Right > 0 || b.Bottom > 0)) {
                drawingContext.DrawRectangle(BorderBrush, null, new Rect(0, 0, bounds.Width, Math.Min(b.Top, bounds.Height)));
                drawingContext.DrawRectangle(BorderBrush, null, new Rect(0, Math.Max(0, bounds.Height - b.Bottom), bounds.Width, Math.Min(b.Bottom, bounds.Height)));
                drawingContext.DrawRectangle(BorderBrush, null, new Rect(0, 0, Math.Min(b.Left, bounds.Width), bounds.Height));
                drawingContext.DrawRectangle(BorderBrush, null, new Rect(Math.Max(0, bounds.Width - b.Right), 0, Math.Min(b.Right, bounds.Width), bounds.Height));
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == BackgroundProperty || e.Property == BorderBrushProperty)
                InvalidateVisual();
            else if (e.Property == BorderThicknessProperty || e.Property == PaddingProperty)
                InvalidateMeasure();
        }

        /// <summary>Wrapping takes the horizontal scroll bar away; the scroll bars follow the editor's settings.</summary>
        private static void OnScrollingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (TextEditor)d;
            editor.textArea.TextView.WordWrap = editor.WordWrap;
            editor.scrollViewer.HorizontalScrollBarVisibility = editor.WordWrap ? ScrollBarVisibility.Disabled : editor.HorizontalScrollBarVisibility;
            editor.scrollViewer.VerticalScrollBarVisibility = editor.VerticalScrollBarVisibility;
        }

        /// <summary>The definition's colours go to the text through a line transformer, first among the view's transformers.</summary>
        private static void OnSyntaxHighlightingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (TextEditor)d;
            var transformers = editor.textArea.TextView.LineTransformers;
            if (editor.colorizer != null) {
                transformers.Remove(editor.colorizer);
                editor.colorizer.Dispose();
                editor.colorizer = null;
            }
            if (e.NewValue is IHighlightingDefinition definition) {
                editor.colorizer = new HighlightingColorizer(definition);
                transformers.Insert(0, editor.colorizer);
            }
        }

        /// <summary>Focus goes to the text area.</summary>
        protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this)
                textArea.Focus();
        }

        public TextArea TextArea { get { return textArea; } }

        public TextDocument Document {
            get { return (TextDocument)GetValue(DocumentProperty); }
            set { SetValue(DocumentProperty, value); }
        }

        public TextEditorOptions Options {
            get { return (TextEditorOptions)GetValue(OptionsProperty); }
            set { SetValue(OptionsProperty, value); }
        }

        public IHighlightingDefinition SyntaxHighlighting {
            get { return (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty); }
            set { SetValue(SyntaxHighlightingProperty, value); }
        }

        public bool IsReadOnly {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        /// <summary>Whether the text differs from what was last saved (set by the owner).</summary>
        public bool IsModified {
            get { return (bool)GetValue(IsModifiedProperty); }
            set { SetValue(IsModifiedProperty, value); }
        }

        public bool ShowLineNumbers {
            get { return (bool)GetValue(ShowLineNumbersProperty); }
            set { SetValue(ShowLineNumbersProperty, value); }
        }

        public bool WordWrap {
            get { return (bool)GetValue(WordWrapProperty); }
            set { SetValue(WordWrapProperty, value); }
        }

        public ScrollBarVisibility HorizontalScrollBarVisibility {
            get { return (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); }
            set { SetValue(HorizontalScrollBarVisibilityProperty, value); }
        }

        public ScrollBarVisibility VerticalScrollBarVisibility {
            get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); }
            set { SetValue(VerticalScrollBarVisibilityProperty, value); }
        }

        /// <summary>Raised when <see cref="Document"/> is replaced.</summary>
        public event EventHandler DocumentChanged;

        /// <summary>Raised when the text of the document changes.</summary>
        public event EventHandler TextChanged;

        private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (TextEditor)d;
            if (e.OldValue is TextDocument oldDocument)
                oldDocument.TextChanged -= editor.DocumentTextChanged;
            if (e.NewValue is TextDocument newDocument)
                newDocument.TextChanged += editor.DocumentTextChanged;
            editor.textArea.Document = (TextDocument)e.NewValue;
            editor.DocumentChanged?.Invoke(editor, EventArgs.Empty);
        }

        private static void OnIsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TextEditor)d).textArea.IsReadOnly = (bool)e.NewValue;
        }

        private static void OnOptionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TextEditor)d).textArea.Options = (TextEditorOptions)e.NewValue;
        }

        private void DocumentTextChanged(object sender, EventArgs e)
        {
            TextChanged?.Invoke(this, e);
        }

        private TextDocument GetDocument()
        {
            TextDocument document = Document;
            if (document == null) throw new InvalidOperationException("The editor has no document.");
            return document;
        }

        public string Text {
            get { return Document == null ? string.Empty : Document.Text; }
            set {
                TextDocument document = GetDocument();
                document.Text = value ?? string.Empty;
                CaretOffset = 0;
                document.UndoStack.ClearAll();
            }
        }

        /// <summary>The encoding the text was read with and is written back in.</summary>
        public System.Text.Encoding Encoding { get; set; }

        public int LineCount { get { return Document == null ? 1 : Document.LineCount; } }

        public void AppendText(string textData)
        {
            TextDocument document = GetDocument();
            document.Insert(document.TextLength, textData);
        }

        public void Clear()
        {
            Text = string.Empty;
        }

        public void BeginChange()
        {
            GetDocument().UndoStack.StartUndoGroup();
        }

        public void EndChange()
        {
            GetDocument().UndoStack.EndUndoGroup();
        }

        // ---- caret and selection ----

        public int CaretOffset {
            get { return textArea.DefaultCaret().Offset; }
            set { textArea.DefaultCaret().Offset = value; }
        }

        public int SelectionStart {
            get {
                ISegment range = textArea.Selection.SurroundingSegment;
                return range == null ? CaretOffset : range.Offset;
            }
            set { Select(value, SelectionLength); }
        }

        public int SelectionLength {
            get {
                ISegment range = textArea.Selection.SurroundingSegment;
                return range == null ? 0 : range.Length;
            }
            set { Select(SelectionStart, value); }
        }

        public string SelectedText {
            get { return textArea.Selection.GetText(); }
            set {
                if (value == null) throw new ArgumentNullException("value");
                TextDocument document = GetDocument();
                int start = SelectionStart;
                document.Replace(start, SelectionLength, value);
                Select(start, value.Length);
            }
        }

        /// <summary>Selects <paramref name="length"/> characters from <paramref name="start"/> and puts the caret at the end.</summary>
        public void Select(int start, int length)
        {
            int documentLength = Document == null ? 0 : Document.TextLength;
            if (start < 0 || start > documentLength) throw new ArgumentOutOfRangeException("start", start, "Value must be between 0 and " + documentLength);
            if (length < 0 || start + length > documentLength) throw new ArgumentOutOfRangeException("length", length, "Value must be between 0 and " + (documentLength - start));
            textArea.Selection = Selection.Create(textArea, start, start + length);
            CaretOffset = start + length;
        }

        public void Copy()
        {
            string text = SelectedText;
            if (text.Length == 0 && TextArea.Options.CutCopyWholeLine && Document != null) {
                DocumentLine line = Document.GetLineByOffset(CaretOffset);
                text = Document.GetText(line.Offset, line.TotalLength);
            }
            if (text.Length > 0)
                Clipboard.SetText(text);
        }

        public void Paste()
        {
            if (IsReadOnly || !Clipboard.ContainsText()) return;
            string text = Clipboard.GetText();
            SelectedText = text;
            CaretOffset = SelectionStart + text.Length;
            textArea.ClearSelection();
        }

        // ---- undo ----

        public bool CanUndo { get { return Document != null && Document.UndoStack.CanUndo; } }
        public bool CanRedo { get { return Document != null && Document.UndoStack.CanRedo; } }

        public bool Undo()
        {
            if (!CanUndo) return false;
            Document.UndoStack.Undo();
            return true;
        }

        public bool Redo()
        {
            if (!CanRedo) return false;
            Document.UndoStack.Redo();
            return true;
        }

        // ---- scrolling ----

        public double VerticalOffset { get { return textArea.TextView.VerticalOffset; } }
        public double HorizontalOffset { get { return textArea.TextView.HorizontalOffset; } }
        public double ViewportHeight { get { return textArea.TextView.ActualHeight; } }
        public double ExtentHeight { get { return textArea.TextView.DocumentHeight; } }

        public void ScrollToVerticalOffset(double offset)
        {
            ((System.Windows.Controls.Primitives.IScrollInfo)textArea.TextView).SetVerticalOffset(offset);
        }

        public void ScrollToLine(int line)
        {
            ScrollTo(line, -1);
        }

        /// <summary>Scrolls so that the line is in view (centred when it was not).</summary>
        public void ScrollTo(int line, int column)
        {
            if (Document == null) return;
            line = Math.Max(1, Math.Min(Document.LineCount, line));
            double top = textArea.TextView.GetVisualTopByDocumentLine(line);
            double height = textArea.TextView.RowHeight;
            if (top < VerticalOffset || top + height > VerticalOffset + ViewportHeight)
                ScrollToVerticalOffset(top - (ViewportHeight - height) / 2);
            if (column > 0) {
                DocumentLine documentLine = Document.GetLineByNumber(line);
                double x = textArea.TextView.GetVisualPosition(documentLine.Offset + Math.Min(column - 1, documentLine.Length), Rendering.VisualYPosition.LineTop).X;
                if (x < HorizontalOffset || x > HorizontalOffset + textArea.TextView.ActualWidth)
                    textArea.TextView.SetScrollOffset(new Vector(Math.Max(0, x - textArea.TextView.ActualWidth / 2), VerticalOffset));
            }
        }

        public void ScrollToEnd()
        {
            ScrollToVerticalOffset(ExtentHeight);
        }

        public void ScrollToHome()
        {
            textArea.TextView.SetScrollOffset(new Vector(0, 0));
        }
    }
}
