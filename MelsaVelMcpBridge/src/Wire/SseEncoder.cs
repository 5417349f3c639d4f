/*
 * Turns an SseFrame into the bytes of one Server-Sent Events message, encoded as UTF-8 without a
 * byte-order mark. The optional event, id and retry fields come first, then one data line for each
 * line of the payload, and a blank line ends the message. SplitLines breaks the payload on CR, LF
 * or CRLF, so no raw line break reaches the wire inside a data field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MelsaVel.Source.MCP.Wire
{
    public static class SseEncoder
    {
        private static readonly UTF8Encoding Utf8 =
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        public static byte[] Encode(SseFrame frame)
        {
            if (frame == null)
                throw new ArgumentNullException("frame");

            var sb = new StringBuilder();
            if (frame.Event != null)
                sb.Append("event: ").Append(frame.Event).Append('\n');
            if (frame.Id != null)
                sb.Append("id: ").Append(frame.Id).Append('\n');
            if (frame.Retry.HasValue)
                sb.Append("retry: ").Append(frame.Retry.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');

            foreach (var line in SplitLines(frame.Data))
                sb.Append("data: ").Append(line).Append('\n');

            // This empty line ends the event; without it a client would keep buffering the fields
            // into the next message.
            sb.Append('\n');
            return Utf8.GetBytes(sb.ToString());
        }

        private static List<string> SplitLines(string value)
        {
            var lines = new List<string>();
            var current = new StringBuilder();

            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '\r')
                {
                    lines.Add(current.ToString());
                    current.Clear();
                    // A CR followed by LF counts as one break: skipping the LF turns "a\r\nb" into
                    // ["a","b"] instead of adding an empty line between them.
                    var next = i + 1;
                    if (next < value.Length && value[next] == '\n')
                        i = next;
                    continue;
                }

                if (c == '\n')
                {
                    lines.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            // The last segment is always added, so an empty payload still yields one empty data
            // line, and "a\n" yields ["a",""].
            lines.Add(current.ToString());
            return lines;
        }
    }
}
