// Stands in for AvalonEdit's LinkElementGenerator: finds links in a line's text (web addresses by
// default) and makes an element for each, which opens the link when clicked with Ctrl.
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public class LinkElementGenerator : VisualLineElementGenerator
    {
        internal static readonly Regex defaultLinkRegex = new Regex(@"\b(https?://|ftp://|www\.)[\w\d\._/\-~%@()+:?&=#!]*[\w\d/]");
        internal static readonly Regex defaultMailRegex = new Regex(@"\b[\w\d\.\-]+\@[\w\d\.\-]+\.[a-z]{2,6}\b");

        private readonly Regex linkRegex;

        public LinkElementGenerator() : this(defaultLinkRegex) { }

        protected LinkElementGenerator(Regex regex)
        {
            linkRegex = regex ?? throw new ArgumentNullException("regex");
        }

        private Match FindMatch(int startOffset)
        {
            DocumentLine line = CurrentContext.Document.GetLineByOffset(startOffset);
            string text = CurrentContext.Document.GetText(startOffset, line.EndOffset - startOffset);
            return linkRegex.Match(text);
        }

        public override int GetFirstInterestedOffset(int startOffset)
        {
            Match m = FindMatch(startOffset);
            return m.Success ? startOffset + m.Index : -1;
        }

        public override VisualLineElement ConstructElement(int offset)
        {
            Match m = FindMatch(offset);
            if (!m.Success || m.Index != 0) return null;
            Uri uri = GetUriFromMatch(m);
            return uri == null ? null : new LinkElement(m.Value, uri);
        }

        /// <summary>The link a match stands for, or null when it is none.</summary>
        protected virtual Uri GetUriFromMatch(Match match)
        {
            string target = match.Value.StartsWith("www.", StringComparison.Ordinal) ? "http://" + match.Value : match.Value;
            return Uri.TryCreate(target, UriKind.Absolute, out Uri uri) ? uri : null;
        }

        private sealed class LinkElement : VisualLineElement
        {
            private readonly string text;
            private readonly Uri uri;

            internal LinkElement(string text, Uri uri) : base(text.Length, text.Length)
            {
                this.text = text;
                this.uri = uri;
            }

            /// <summary>
            /// Returns the match as plain text in the line's own run properties; AvalonEdit's link
            /// text also applies the text view's link brush and underline.
            /// </summary>
            public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
            {
                return new TextCharacters(text, TextRunProperties);
            }

            protected internal override void OnQueryCursor(QueryCursorEventArgs e)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) {
                    e.Cursor = Cursors.Hand;
                    e.Handled = true;
                }
            }

            protected internal override void OnMouseDown(MouseButtonEventArgs e)
            {
                // Ctrl plus left click is required here without exception; AvalonEdit makes the
                // Ctrl requirement an option and raises RequestNavigate before starting a process.
                if (e.ChangedButton != MouseButton.Left || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
                Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                e.Handled = true;
            }
        }
    }
}
