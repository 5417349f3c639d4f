/*
 * Serializes an SseFrame into UTF-8 server-sent event text: optional event, id and retry fields,
 * then one data line per line of Data, with a blank line ending the frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>Encodes SSE frames with LF separators and CRLF data splitting.</summary>
    public static class SseEncoder
    {
        /// <summary>
        /// Passing false suppresses the byte order mark, so the output starts with the first field.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>Encodes one frame as UTF-8 bytes terminated by a blank line.</summary>
        public static byte[] Encode(SseFrame frame)
        {
            if (frame == null) throw new ArgumentNullException("frame");
            var builder = new StringBuilder();
            if (frame.Event != null) builder.Append("event: ").Append(frame.Event).Append('\n');
            if (frame.Id != null) builder.Append("id: ").Append(frame.Id).Append('\n');
            if (frame.Retry != null)
                builder.Append("retry: ")
                    .Append(frame.Retry.Value.ToString(CultureInfo.InvariantCulture))
                    .Append('\n');
            // Data is split because a raw line break inside a data field would end that field.
            // SseDecoder joins the lines back with LF, so "a\r\nb" arrives as "a\nb".
            foreach (string line in SplitLines(frame.Data)) builder.Append("data: ").Append(line).Append('\n');
            builder.Append('\n');
            return Utf8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// CR, LF and CRLF each end one line, and the final segment is always added, so "" yields
        /// one empty data line and "a\n" yields "a" and "".
        /// </summary>
        private static List<string> SplitLines(string value)
        {
            var lines = new List<string>();
            var current = new StringBuilder();
            int index = 0;
            while (index < value.Length)
            {
                char character = value[index];
                if (character == '\r')
                {
                    lines.Add(current.ToString());
                    current.Clear();
                    int next = index + 1;
                    // CRLF counts as one break, not two.
                    if (next < value.Length && value[next] == '\n') index = next + 1;
                    else index++;
                    continue;
                }

                if (character == '\n')
                {
                    lines.Add(current.ToString());
                    current.Clear();
                    index++;
                    continue;
                }

                current.Append(character);
                index++;
            }

            lines.Add(current.ToString());
            return lines;
        }
    }
}
