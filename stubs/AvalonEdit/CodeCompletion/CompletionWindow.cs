// Stands in for AvalonEdit's code completion (CompletionWindow, CompletionList, CompletionListBox,
// ICompletionData; DoCompleteHandler is the app's modified copy's): a popup window, opened below the caret,
// listing items that replace the range [StartOffset, EndOffset) of the text area's document when one is chosen.
// It closes by itself when the caret leaves that range or the keyboard focus leaves the editor for another place.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    /// <summary>An item of the completion list.</summary>
    public interface ICompletionData
    {
        ImageSource Image { get; }
        string Text { get; }
        object Content { get; }
        object Description { get; }
        double Priority { get; }
        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }

    /// <summary>The list box of a completion list.</summary>
    public class CompletionListBox : ListBox
    {
        /// <summary>A row shows the item's Text, and its Content (the app's note: data type, schema, ...) dimmed at the right.</summary>
        public CompletionListBox()
        {
            var note = new FrameworkElementFactory(typeof(ContentPresenter));
            note.SetValue(DockPanel.DockProperty, Dock.Right);
            note.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 0, 0));
            note.SetValue(UIElement.OpacityProperty, 0.6);
            note.SetBinding(ContentPresenter.ContentProperty, new Binding("Content"));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetBinding(TextBlock.TextProperty, new Binding("Text"));
            var row = new FrameworkElementFactory(typeof(DockPanel));
            row.AppendChild(note);
            row.AppendChild(text);
            ItemTemplate = new DataTemplate { VisualTree = row };
        }

        /// <summary>Selects the item at <paramref name="index"/> (clamped to the items) and scrolls it into view.</summary>
        public void SelectIndex(int index)
        {
            if (index >= Items.Count) index = Items.Count - 1;
            if (index < 0) index = 0;
            SelectedIndex = Items.Count == 0 ? -1 : index;
            if (SelectedItem != null) ScrollIntoView(SelectedItem);
        }
    }

    /// <summary>The list part of the completion window.</summary>
    public class CompletionList : Control
    {
        private readonly CompletionListBox listBox = new CompletionListBox();

        public CompletionListBox ListBox { get { return listBox; } }

        public ICompletionData SelectedItem { get { return listBox.SelectedItem as ICompletionData; } }
    }

    public class CompletionWindow : Window
    {
        private readonly TextArea textArea;
        private readonly CompletionList completionList = new CompletionList();
        private bool closed;

        public CompletionWindow(TextArea textArea)
        {
            this.textArea = textArea ?? throw new ArgumentNullException("textArea");
            StartOffset = EndOffset = textArea.DefaultCaret().Offset;
            ShowActivated = false;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.Height;
            Content = completionList.ListBox;
            completionList.ListBox.MouseDoubleClick += (sender, e) => RequestInsertion(e);
            textArea.PreviewKeyDown += TextAreaPreviewKeyDown;
            textArea.Document.Changing += DocumentChanging;
            textArea.TACaretPositionChanged += CaretMoved;
            textArea.LostKeyboardFocus += FocusMoved;
            Deactivated += FocusMoved;
            PlaceBelowCaret();
        }

        /// <summary>Puts the window's top left corner at the bottom of the caret, in screen units.</summary>
        private void PlaceBelowCaret()
        {
            TextView view = textArea.TextView;
            PresentationSource source = PresentationSource.FromVisual(view);
            if (source == null || source.CompositionTarget == null) return;
            Point caret = view.GetVisualPosition(textArea.DefaultCaret().Offset, VisualYPosition.LineBottom) - view.ScrollOffset;
            Point screen = source.CompositionTarget.TransformFromDevice.Transform(view.PointToScreen(caret));
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = screen.X;
            Top = screen.Y;
        }

        public TextArea TextArea { get { return textArea; } }

        public CompletionList CompletionList { get { return completionList; } }

        /// <summary>Start of the text the chosen item replaces.</summary>
        public int StartOffset { get; set; }

        /// <summary>End of the text the chosen item replaces.</summary>
        public int EndOffset { get; set; }

        /// <summary>Raised when a completion is asked for (Tab, Return, double click), with the input's event arguments.</summary>
        public event EventHandler DoCompleteHandler;

        private void TextAreaPreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key) {
                case Key.Down:
                    completionList.ListBox.SelectIndex(completionList.ListBox.SelectedIndex + 1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    completionList.ListBox.SelectIndex(completionList.ListBox.SelectedIndex - 1);
                    e.Handled = true;
                    break;
                case Key.Tab:
                case Key.Return:
                    RequestInsertion(e);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        private void RequestInsertion(EventArgs e)
        {
            DoCompleteHandler?.Invoke(this, e);
            ICompletionData item = completionList.SelectedItem;
            if (item != null) {
                int start = Math.Max(0, Math.Min(StartOffset, textArea.Document.TextLength));
                int end = Math.Max(start, Math.Min(EndOffset, textArea.Document.TextLength));
                item.Complete(textArea, new AnchorSegment(textArea.Document, start, end - start), e);
            }
            if (!closed) Close();
        }

        // Typing inside the range moves its end; a change before it moves both ends. This runs before the
        // change moves the caret, so a caret that types on stays in the range.
        private void DocumentChanging(object sender, DocumentChangeEventArgs e)
        {
            StartOffset = TextSegment.MoveOffset(StartOffset, e.Offset, e.RemovalLength, e.InsertionLength, false);
            EndOffset = TextSegment.MoveOffset(EndOffset, e.Offset, e.RemovalLength, e.InsertionLength, true);
        }

        // A caret key or a click that takes the caret out of the range ends the completion.
        private void CaretMoved()
        {
            int caret = textArea.DefaultCaret().Offset;
            if (!closed && (caret < StartOffset || caret > EndOffset)) Close();
        }

        // The focus leaving the editor for anything but this window ends the completion. It is looked at once the
        // focus has settled: a click on the list first takes it out of the editor, then into this window.
        private void FocusMoved(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => {
                if (!closed && !textArea.IsKeyboardFocusWithin && !IsKeyboardFocusWithin && !IsActive) Close();
            }), DispatcherPriority.Background);
        }

        protected override void OnClosed(EventArgs e)
        {
            closed = true;
            textArea.PreviewKeyDown -= TextAreaPreviewKeyDown;
            textArea.TACaretPositionChanged -= CaretMoved;
            textArea.LostKeyboardFocus -= FocusMoved;
            if (textArea.Document != null)
                textArea.Document.Changing -= DocumentChanging;
            base.OnClosed(e);
        }
    }
}
