// Stands in for AvalonEdit's AbstractMargin and ITextViewConnect: a margin beside the text that follows
// the text view it is added to and that view's document.
using System;
using System.Windows;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>Something that is told when it is added to or removed from a text view.</summary>
    public interface ITextViewConnect
    {
        void AddToTextView(TextView textView);
        void RemoveFromTextView(TextView textView);
    }

    public abstract class AbstractMargin : FrameworkElement, ITextViewConnect
    {
        private TextView textView;
        private TextDocument document;

        /// <summary>The text view the margin belongs to.</summary>
        public TextView TextView {
            get { return textView; }
            private set {
                if (textView == value) return;
                TextView old = textView;
                textView = value;
                OnTextViewChanged(old, value);
            }
        }

        /// <summary>The document of the text view.</summary>
        public TextDocument Document { get { return document; } }

        void ITextViewConnect.AddToTextView(TextView view)
        {
            TextView = view;
        }

        void ITextViewConnect.RemoveFromTextView(TextView view)
        {
            if (textView == view) TextView = null;
        }

        protected virtual void OnTextViewChanged(TextView oldTextView, TextView newTextView)
        {
            if (oldTextView != null)
                oldTextView.DocumentChanged -= TextViewDocumentChanged;
            if (newTextView != null)
                newTextView.DocumentChanged += TextViewDocumentChanged;
            TextViewDocumentChanged(null, null);
        }

        private void TextViewDocumentChanged(object sender, EventArgs e)
        {
            TextDocument old = document;
            document = textView == null ? null : textView.Document;
            if (old != document)
                OnDocumentChanged(old, document);
        }

        protected virtual void OnDocumentChanged(TextDocument oldDocument, TextDocument newDocument)
        {
        }
    }
}
