// Stands in for AvalonEdit's StringTextSource: an ITextSource over a plain string.
using System;
using System.IO;

namespace ICSharpCode.AvalonEdit.Document
{
    public class StringTextSource : ITextSource
    {
        private readonly string text;

        public StringTextSource(string text)
        {
            this.text = text ?? throw new ArgumentNullException("text");
        }

        /// <summary>A plain string has no document, so no version.</summary>
        public ITextSourceVersion Version { get { return null; } }
        public string Text { get { return text; } }
        public int TextLength { get { return text.Length; } }
        public char GetCharAt(int offset) { return text[offset]; }
        public string GetText(int offset, int length) { return text.Substring(offset, length); }
        public ITextSource CreateSnapshot() { return this; }
        public TextReader CreateReader() { return new StringReader(text); }
        public TextReader CreateReader(int offset, int length) { return new StringReader(text.Substring(offset, length)); }
        public void WriteTextTo(TextWriter writer) { writer.Write(text); }
        public void WriteTextTo(TextWriter writer, int offset, int length) { writer.Write(text.AsSpan(offset, length)); }
    }
}
