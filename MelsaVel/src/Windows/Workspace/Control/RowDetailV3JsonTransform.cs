/*
 * Reformats JSON text, indented with two spaces when pretty is true and compact otherwise. It
 * copies tokens one at a time from a Newtonsoft JsonTextReader into a JsonTextWriter that writes
 * into a presized StringBuilder. Blank, unparsable or unterminated input yields null instead of an
 * exception. The nested reader checks the caller's token on every character request. Transform
 * also checks it before parsing, between tokens and after the last token, so a cancelled call ends
 * in OperationCanceledException.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Pure, bounded JSON transform. The caller supplies a cancellation token.
    /// </summary>
    internal static class RowDetailV3JsonTransform
    {
        internal static string Transform(string value, bool pretty,
            System.Threading.CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Pretty output gets extra room of half the input, capped at 16 Mi chars. For
                // example, a 1,000-char input gets capacity 1,500 when pretty and 1,000 when
                // compact. The capacity is never below 16, and the long sum is clamped to
                // int.MaxValue before the cast.
                long builderCapacity = pretty ? Math.Min(value.Length / 2L, 16L * 1024L * 1024L) : 0L;
                int capacity = (int)Math.Min(int.MaxValue,
                    Math.Max(16L, value.Length + builderCapacity));
                System.Text.StringBuilder output = new System.Text.StringBuilder(capacity);
                // DateParseHandling.None keeps date-like strings as plain strings, so they are
                // written back with their own text rather than reformatted as dates.
                using (CancellableStringReader stringReader = new CancellableStringReader(value, cancellationToken))
                using (JsonTextReader reader = new JsonTextReader(stringReader) { DateParseHandling = DateParseHandling.None })
                using (StringWriter stringWriter = new StringWriter(output, CultureInfo.InvariantCulture))
                using (JsonTextWriter writer = new JsonTextWriter(stringWriter)
                {
                    Formatting = pretty ? Formatting.Indented : Formatting.None,
                    Indentation = 2,
                    IndentChar = ' '
                })
                {
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Copying with writeChildren false moves only the current token, so a
                        // large object or array is never copied in one call and the cancellation
                        // check above runs between tokens.
                        writer.WriteToken(reader, writeChildren: false);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // Input that ends inside an open container is malformed.
                    if (writer.WriteState == WriteState.Object || writer.WriteState == WriteState.Array
                        || writer.WriteState == WriteState.Constructor || writer.WriteState == WriteState.Property)
                    {
                        return null;
                    }
                    // Flush pushes anything the JSON writer still holds into output before it is
                    // read.
                    writer.Flush();
                    return output.ToString();
                }
            }
            catch (JsonException)
            {
                // Parse errors end in null like blank input; OperationCanceledException is not a
                // JsonException, so cancellation still reaches the caller.
                return null;
            }
        }

        /// <summary>
        /// Checks for cancellation on every read so that a long parse can stop
        /// without changing semantics.
        /// </summary>
        private sealed class CancellableStringReader : TextReader
        {
            private readonly string Value;
            private readonly System.Threading.CancellationToken CancellationToken;
            private int Position;

            internal CancellableStringReader(string value, System.Threading.CancellationToken cancellationToken)
            {
                Value = value;
                CancellationToken = cancellationToken;
            }

            public override int Peek()
            {
                CancellationToken.ThrowIfCancellationRequested();
                if (Position >= Value.Length)
                {
                    return -1;
                }
                return Value[Position];
            }

            public override int Read()
            {
                CancellationToken.ThrowIfCancellationRequested();
                if (Position >= Value.Length)
                {
                    return -1;
                }
                return Value[Position++];
            }

            public override int Read(char[] buffer, int index, int count)
            {
                CancellationToken.ThrowIfCancellationRequested();
                if (buffer == null)
                {
                    throw new ArgumentNullException(nameof(buffer));
                }
                if (index < 0 || count < 0 || buffer.Length - index < count)
                {
                    throw new ArgumentOutOfRangeException();
                }

                // Example: with 10 chars and Position 7, a request for 5 copies 3 and returns 3;
                // the next call returns 0, which ends the JSON reader's input.
                int available = Value.Length - Position;
                int toCopy = Math.Min(count, available);
                if (toCopy <= 0)
                {
                    return 0;
                }
                Value.CopyTo(Position, buffer, index, toCopy);
                Position += toCopy;
                return toCopy;
            }
        }
    }
}
