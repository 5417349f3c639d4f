using System;
using System.IO;
using System.Text;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// A TextWriter into one buffer of a known length, so a large text is copied once without the
    /// growing and copying of a StringBuilder. Complete returns the text written.
    /// </summary>
    internal sealed class PinnedStringWriter : TextWriter
    {
        private readonly char[] buffer;
        private int position;

        public PinnedStringWriter(int length)
        {
            buffer = new char[length];
        }

        public override Encoding Encoding => Encoding.Unicode;

        public override void Write(char value)
        {
            if (position >= buffer.Length) throw new InvalidOperationException("The text is longer than the writer's length.");
            buffer[position++] = value;
        }

        public override void Write(char[] chars, int index, int count)
        {
            Write(chars.AsSpan(index, count));
        }

        public override void Write(ReadOnlySpan<char> chars)
        {
            if (position + chars.Length > buffer.Length) throw new InvalidOperationException("The text is longer than the writer's length.");
            chars.CopyTo(buffer.AsSpan(position));
            position += chars.Length;
        }

        public override void Write(string value)
        {
            if (value != null) Write(value.AsSpan());
        }

        /// <summary>The text written so far.</summary>
        public string Complete()
        {
            return new string(buffer, 0, position);
        }
    }
}
