// Stands in for AvalonEdit's ITextSource, ITextSourceVersion, RopeTextSource and TextLocation.
using System;
using System.IO;
using System.Threading;

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>Read access to a text: a document, or a frozen snapshot of one.</summary>
    public interface ITextSource
    {
        ITextSourceVersion Version { get; }
        string Text { get; }
        int TextLength { get; }
        char GetCharAt(int offset);
        string GetText(int offset, int length);
        ITextSource CreateSnapshot();
        TextReader CreateReader();
        TextReader CreateReader(int offset, int length);
        void WriteTextTo(TextWriter writer);
        void WriteTextTo(TextWriter writer, int offset, int length);
    }

    /// <summary>A version of a document: every change makes a new one.</summary>
    public interface ITextSourceVersion
    {
        bool BelongsToSameDocumentAs(ITextSourceVersion other);
        /// <summary>-1 if this version is older than <paramref name="other"/>, 0 if the same, +1 if newer.</summary>
        int CompareAge(ITextSourceVersion other);
    }

    /// <summary>
    /// An immutable text: what <see cref="TextDocument.CreateSnapshot()"/> returns and what a change
    /// reports as removed or inserted. It carries the lifetime sentinel of the document it came from.
    /// </summary>
    public sealed class RopeTextSource : ITextSource
    {
        private const int WriteChunk = 65536;
        private readonly string text;
        private readonly ITextSourceVersion version;

        public RopeTextSource(string text) : this(text, null, null) { }

        internal RopeTextSource(string text, ITextSourceVersion version, object lifetimeSentinel)
        {
            this.text = text ?? throw new ArgumentNullException("text");
            this.version = version;
            LifetimeSentinel = lifetimeSentinel;
        }

        /// <summary>The sentinel of the document this text was taken from (null when it has none).</summary>
        public object LifetimeSentinel { get; }

        public ITextSourceVersion Version { get { return version; } }
        public string Text { get { return text; } }
        public int TextLength { get { return text.Length; } }
        public char GetCharAt(int offset) { return text[offset]; }
        public string GetText(int offset, int length) { return text.Substring(offset, length); }
        public ITextSource CreateSnapshot() { return this; }
        public TextReader CreateReader() { return new StringReader(text); }
        public TextReader CreateReader(int offset, int length) { return new StringReader(text.Substring(offset, length)); }
        public void WriteTextTo(TextWriter writer) { writer.Write(text); }
        public void WriteTextTo(TextWriter writer, int offset, int length) { writer.Write(text.AsSpan(offset, length)); }

        /// <summary>Writes the text in chunks, checking the token between them.</summary>
        public void WriteTextTo(TextWriter writer, CancellationToken cancellationToken)
        {
            for (int i = 0; i < text.Length; i += WriteChunk) {
                cancellationToken.ThrowIfCancellationRequested();
                writer.Write(text.AsSpan(i, Math.Min(WriteChunk, text.Length - i)));
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>A 1-based line and column.</summary>
    public struct TextLocation : IEquatable<TextLocation>
    {
        public static readonly TextLocation Empty = new TextLocation(0, 0);

        public TextLocation(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }
        public int Column { get; }
        public bool IsEmpty { get { return Line <= 0 && Column <= 0; } }

        public bool Equals(TextLocation other) { return Line == other.Line && Column == other.Column; }
        public override bool Equals(object obj) { return obj is TextLocation other && Equals(other); }
        public override int GetHashCode() { return unchecked(Line * 397 ^ Column); }
        public static bool operator ==(TextLocation a, TextLocation b) { return a.Equals(b); }
        public static bool operator !=(TextLocation a, TextLocation b) { return !a.Equals(b); }
        public override string ToString() { return "(Line " + Line + ", Col " + Column + ")"; }
    }
}
