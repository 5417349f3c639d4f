// Stands in for AvalonEdit's TextArea (with the members of the app's modified copy: default caret and
// caret list, caret events, context menu generator, caret description, large-document clipboard
// safety). A WPF control that holds the document, caret, selection and margins, keeps caret and
// selection in step with document changes and raises its events. It takes typed text, the editing and
// caret keys, mouse clicks and drags, and the clipboard, select-all and undo/redo commands (Ctrl+C/X/V,
// Ctrl+A, Ctrl+Z, Ctrl+Y or Ctrl+Shift+Z), working them through TextAreaInput on the document; its text
// view draws the text, selection and caret, and it passes the scroll viewer's IScrollInfo to the view.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea : Control, IServiceProvider, IScrollInfo
    {
        public static readonly DependencyProperty DocumentProperty =
            TextView.DocumentProperty.AddOwner(typeof(TextArea), new FrameworkPropertyMetadata(OnDocumentChanged));

        public static readonly DependencyProperty OptionsProperty =
            DependencyProperty.Register("Options", typeof(TextEditorOptions), typeof(TextArea),
                new FrameworkPropertyMetadata(null, OnOptionsChanged));

        private readonly TextView textView;
        private readonly Caret caret;
        private readonly ObservableCollection<UIElement> leftMargins = new ObservableCollection<UIElement>();
        private Selection selection;
        private int desiredColumn = -1;
        private bool dragging;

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
            Cursor = Cursors.IBeam;
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, (sender, e) => CopyToClipboard(false), CanCopy));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, (sender, e) => CopyToClipboard(true), CanCopy));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (sender, e) => PasteFromClipboard(), (sender, e) => e.CanExecute = !IsReadOnly && Document != null));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, (sender, e) => Run(input => input.SelectAll()), HasDocument));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, (sender, e) => Run(input => input.Undo()), (sender, e) => e.CanExecute = !IsReadOnly && Document != null && Document.UndoStack.CanUndo));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, (sender, e) => Run(input => input.Redo()), (sender, e) => e.CanExecute = !IsReadOnly && Document != null && Document.UndoStack.CanRedo));
            InputBindings.Add(new KeyBinding(ApplicationCommands.Redo, Key.Z, ModifierKeys.Control | ModifierKeys.Shift));
            CommandBindings.Add(new CommandBinding(RectangleSelection.BoxSelectDownByLine, (sender, e) => Run(input => input.KeyDown(Key.Down, ModifierKeys.Shift)), HasDocument));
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

        private static void OnOptionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var area = (TextArea)d;
            if (e.OldValue is TextEditorOptions oldOptions) oldOptions.PropertyChanged -= area.OptionChanged;
            if (e.NewValue is TextEditorOptions newOptions) newOptions.PropertyChanged += area.OptionChanged;
            area.textView.Redraw();
        }

        private void OptionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            textView.Redraw();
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
                // an empty selection is no selection, wherever it stands
                bool changed = !(value.IsEmpty && selection.IsEmpty);
                selection = value;
                if (!changed) return;
                textView.InvalidateVisual();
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
            textView.InvalidateVisual();
            TACaretPositionChanged?.Invoke();
        }

        /// <summary>Scrolls the text view so that the caret at <paramref name="offset"/> is in view.</summary>
        internal void BringOffsetIntoView(int offset)
        {
            TextDocument document = Document;
            if (document == null) return;
            offset = Math.Max(0, Math.Min(offset, document.TextLength));
            Point top = textView.GetVisualPosition(offset, VisualYPosition.LineTop);
            Point bottom = textView.GetVisualPosition(offset, VisualYPosition.LineBottom);
            textView.MakeVisible(new Rect(top.X, top.Y, 1, bottom.Y - top.Y));
        }

        // ---- input: keys, text, mouse and commands, worked through TextAreaInput ----

        private int Anchor()
        {
            if (selection.IsEmpty) return caret.Offset;
            return selection.EndOffset == caret.Offset ? selection.StartOffset : selection.StartOffset == caret.Offset ? selection.EndOffset : selection.StartOffset;
        }

        private TextAreaInput CreateInput()
        {
            TextDocument document = Document;
            int pageLines = (int)Math.Max(1, textView.ActualHeight / textView.RowHeight - 1);
            return new TextAreaInput(document, caret.Offset, Anchor()) {
                Options = Options ?? new TextEditorOptions(),
                IsReadOnly = IsReadOnly,
                DesiredColumn = desiredColumn,
                PageLines = pageLines,
                Folded = textView.FoldedSections().Select(f => (f.StartOffset, f.EndOffset)).ToList()
            };
        }

        /// <summary>Runs one input on the document, then takes its caret and selection and brings the caret into view.</summary>
        private bool Run(Func<TextAreaInput, bool> action)
        {
            if (Document == null) return false;
            TextAreaInput input = CreateInput();
            if (!action(input)) return false;
            desiredColumn = input.DesiredColumn;
            caret.Offset = input.Caret;
            Selection = new Selection(this, input.Anchor, input.Caret);
            caret.BringCaretToView();
            return true;
        }

        private void Run(Action<TextAreaInput> action)
        {
            Run(input => { action(input); return true; });
        }

        private void HasDocument(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Document != null;
        }

        private void CanCopy(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Document != null && (!selection.IsEmpty || Options.CutCopyWholeLine);
        }

        private void CopyToClipboard(bool cut)
        {
            string text = null;
            if (cut && IsReadOnly) return;
            Run(input => {
                text = cut ? input.Cut() : input.Copy();
                return cut;
            });
            if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text);
        }

        private void PasteFromClipboard()
        {
            if (!Clipboard.ContainsText()) return;
            string text = Clipboard.GetText();
            Run(input => input.Paste(text));
        }

        /// <summary>The editing and caret keys (the popups and the app's own key handlers see them first).</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || Document == null) return;
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (Run(input => input.KeyDown(key, e.KeyboardDevice.Modifiers)))
                e.Handled = true;
        }

        /// <summary>Replaces the selection (or inserts at the caret) with typed text.</summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            TextDocument document = Document;
            // line breaks, tabs and deletions come as keys; other control characters are not text
            if (e.Handled || IsReadOnly || document == null || string.IsNullOrEmpty(e.Text) || e.Text.All(char.IsControl)) return;
            if (!Run(input => input.Type(e.Text))) return;
            e.Handled = true;
            TextEntered?.Invoke(this, e);
        }

        /// <summary>The offset under the mouse (a point left of the text or past its end takes the nearest).</summary>
        private int OffsetAt(MouseEventArgs e)
        {
            return textView.GetOffset(e.GetPosition(textView) + textView.ScrollOffset);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Handled || Document == null) return;
            Focus();
            VisualLineElement element = textView.GetElementAt(e.GetPosition(textView) + textView.ScrollOffset);
            if (element != null) {
                element.OnMouseDown(e);
                if (e.Handled) return;
            }
            int offset = OffsetAt(e);
            bool extend = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            Run(input => input.MouseDown(offset, extend, e.ClickCount));
            dragging = e.ClickCount == 1 && CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging || !IsMouseCaptured || Document == null) return;
            int offset = OffsetAt(e);
            Run(input => input.MouseDrag(offset));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!dragging) return;
            dragging = false;
            ReleaseMouseCapture();
            e.Handled = true;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            dragging = false;
        }

        /// <summary>An element under the mouse may set its own cursor (a link, a hidden part of a long line).</summary>
        protected override void OnQueryCursor(QueryCursorEventArgs e)
        {
            if (Document != null && textView.IsMouseOver) {
                VisualLineElement element = textView.GetElementAt(e.GetPosition(textView) + textView.ScrollOffset);
                if (element != null) {
                    element.OnQueryCursor(e);
                    if (e.Handled) return;
                }
            }
            base.OnQueryCursor(e);
        }

        // the caret shows while the area has the keyboard focus
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            textView.InvalidateVisual();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            textView.InvalidateVisual();
        }

        // ---- IScrollInfo: the text view's, for the editor's scroll viewer ----

        private IScrollInfo ScrollInfo { get { return textView; } }
        bool IScrollInfo.CanVerticallyScroll { get { return ScrollInfo.CanVerticallyScroll; } set { ScrollInfo.CanVerticallyScroll = value; } }
        bool IScrollInfo.CanHorizontallyScroll { get { return ScrollInfo.CanHorizontallyScroll; } set { ScrollInfo.CanHorizontallyScroll = value; } }
        ScrollViewer IScrollInfo.ScrollOwner { get { return ScrollInfo.ScrollOwner; } set { ScrollInfo.ScrollOwner = value; } }
        double IScrollInfo.ExtentWidth { get { return ScrollInfo.ExtentWidth; } }
        double IScrollInfo.ExtentHeight { get { return ScrollInfo.ExtentHeight; } }
        double IScrollInfo.ViewportWidth { get { return ScrollInfo.ViewportWidth; } }
        double IScrollInfo.ViewportHeight { get { return ScrollInfo.ViewportHeight; } }
        double IScrollInfo.HorizontalOffset { get { return ScrollInfo.HorizontalOffset; } }
        double IScrollInfo.VerticalOffset { get { return ScrollInfo.VerticalOffset; } }
        void IScrollInfo.LineUp() { ScrollInfo.LineUp(); }
        void IScrollInfo.LineDown() { ScrollInfo.LineDown(); }
        void IScrollInfo.LineLeft() { ScrollInfo.LineLeft(); }
        void IScrollInfo.LineRight() { ScrollInfo.LineRight(); }
        void IScrollInfo.PageUp() { ScrollInfo.PageUp(); }
        void IScrollInfo.PageDown() { ScrollInfo.PageDown(); }
        void IScrollInfo.PageLeft() { ScrollInfo.PageLeft(); }
        void IScrollInfo.PageRight() { ScrollInfo.PageRight(); }
        void IScrollInfo.MouseWheelUp() { ScrollInfo.MouseWheelUp(); }
        void IScrollInfo.MouseWheelDown() { ScrollInfo.MouseWheelDown(); }
        void IScrollInfo.MouseWheelLeft() { ScrollInfo.MouseWheelLeft(); }
        void IScrollInfo.MouseWheelRight() { ScrollInfo.MouseWheelRight(); }
        void IScrollInfo.SetHorizontalOffset(double offset) { ScrollInfo.SetHorizontalOffset(offset); }
        void IScrollInfo.SetVerticalOffset(double offset) { ScrollInfo.SetVerticalOffset(offset); }
        Rect IScrollInfo.MakeVisible(Visual visual, Rect rectangle) { return ScrollInfo.MakeVisible(visual, rectangle); }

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
