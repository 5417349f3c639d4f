/*
 * Decodes a byte stream of server-sent events, fed in arbitrary chunks, into SseFrame values. Feed
 * appends each chunk to a growable buffer, and TakeLine cuts complete lines ending in LF, CR or
 * CRLF. ProcessLine stores event, id, retry and data fields as pending state, and a blank line
 * makes FlushFrame emit a frame and reset that state. Bytes of an unfinished line and fields of an
 * unfinished event stay in the instance between calls. All of it is guarded by one lock, so
 * concurrent Feed calls are serialized.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>Incrementally decodes UTF-8 server-sent events.</summary>
    public sealed class SseDecoder
    {
        private readonly object gate = new object();
        /// <summary>
        /// Live bytes occupy buffer[bufferStart .. bufferStart + bufferCount); consumed bytes
        /// before bufferStart are reclaimed lazily in Append.
        /// </summary>
        private byte[] buffer = new byte[4096];
        private int bufferStart;
        private int bufferCount;
        /// <summary>
        /// Number of live bytes, counted from bufferStart, already scanned without finding a line
        /// end, so the next call resumes there instead of rescanning.
        /// </summary>
        private int scannedCount;
        private string pendingEvent;
        private string pendingId;
        private long? pendingRetry;
        private List<string> pendingDataLines = new List<string>();
        private bool hasPendingFields;

        public SseDecoder() { }

        /// <summary>Feeds bytes split at arbitrary boundaries and returns complete blank-line frames.</summary>
        public List<SseFrame> Feed(byte[] chunk)
        {
            if (chunk == null) throw new ArgumentNullException("chunk");
            return Feed(chunk, 0, chunk.Length);
        }

        /// <summary>Feeds a byte-array segment and returns complete blank-line frames.</summary>
        public List<SseFrame> Feed(byte[] chunk, int offset, int count)
        {
            if (chunk == null) throw new ArgumentNullException("chunk");
            // Written as offset > Length - count so the bound check cannot overflow the way offset
            // + count could.
            if (offset < 0 || count < 0 || offset > chunk.Length - count) throw new ArgumentOutOfRangeException("count");
            lock (gate)
            {
                Append(chunk, offset, count);
                var frames = new List<SseFrame>();
                // Loops until no complete line is left; a partial line stays buffered for the next
                // Feed.
                while (true)
                {
                    string line;
                    if (!TakeLine(out line)) break;
                    // An empty line ends the current event; FlushFrame returns null when no data
                    // field was seen.
                    if (line.Length == 0)
                    {
                        SseFrame frame = FlushFrame();
                        if (frame != null) frames.Add(frame);
                    }
                    else
                    {
                        ProcessLine(line);
                    }
                }

                return frames;
            }
        }

        private void Append(byte[] chunk, int offset, int count)
        {
            if (count == 0) return;
            int required = bufferCount + count;
            // There are three cases: the bytes fit after bufferStart, they fit once slid to index
            // 0, or a larger array is needed. Example: with a 4096-byte buffer, bufferStart 4000,
            // bufferCount 50 and 100 new bytes, required is 150, so the live bytes slide to 0. If
            // required were 5000, the new size would be max(5000, 8192) = 8192.
            if (bufferStart + required > buffer.Length)
            {
                if (required <= buffer.Length)
                {
                    Buffer.BlockCopy(buffer, bufferStart, buffer, 0, bufferCount);
                }
                else
                {
                    int newSize = Math.Max(required, buffer.Length * 2);
                    var grown = new byte[newSize];
                    Buffer.BlockCopy(buffer, bufferStart, grown, 0, bufferCount);
                    buffer = grown;
                }

                bufferStart = 0;
            }

            Buffer.BlockCopy(chunk, offset, buffer, bufferStart + bufferCount, count);
            bufferCount += count;
        }

        private bool TakeLine(out string line)
        {
            line = string.Empty;
            for (int i = scannedCount; i < bufferCount; i++)
            {
                byte value = buffer[bufferStart + i];
                if (value == 10)
                {
                    line = DecodeLine(bufferStart, i);
                    Consume(i + 1);
                    return true;
                }

                if (value == 13)
                {
                    int next = i + 1;
                    // A CR as the last buffered byte may be the first half of CRLF, so the line is
                    // held back and scanning resumes at that CR once more bytes arrive.
                    if (next == bufferCount)
                    {
                        scannedCount = i;
                        return false;
                    }

                    line = DecodeLine(bufferStart, i);
                    // Swallows the LF after a CR so CRLF ends one line instead of also producing
                    // an empty line that would flush the event.
                    Consume(buffer[bufferStart + next] == 10 ? next + 1 : i + 1);
                    return true;
                }
            }

            scannedCount = bufferCount;
            return false;
        }

        private void Consume(int length)
        {
            bufferStart += length;
            bufferCount -= length;
            // Scan positions are relative to bufferStart, so they restart at zero for the
            // remaining bytes.
            scannedCount = 0;
            if (bufferCount == 0) bufferStart = 0;
        }

        private string DecodeLine(int start, int length) =>
            HttpWireSyntax.DecodeStrictUtf8(buffer, start, length) ?? string.Empty;

        private void ProcessLine(string line)
        {
            // Feed never passes an empty line here, so line[0] exists; a leading colon marks a
            // comment line, which is ignored.
            if (line[0] == ':') return;
            string field;
            string fieldValue;
            int separator = line.IndexOf(':');
            if (separator >= 0)
            {
                field = line.Substring(0, separator);
                int valueStart = separator + 1;
                // Only one space after the colon is removed, so "data:  x" yields " x"; a line
                // without a colon is a field name with an empty value.
                if (valueStart < line.Length && line[valueStart] == ' ') valueStart++;
                fieldValue = line.Substring(valueStart);
            }
            else
            {
                field = line;
                fieldValue = string.Empty;
            }

            // Unknown field names match no case and are ignored.
            switch (field)
            {
                case "event":
                    pendingEvent = fieldValue;
                    hasPendingFields = true;
                    break;
                case "id":
                    pendingId = fieldValue;
                    hasPendingFields = true;
                    break;
                case "retry":
                    long retryValue;
                    // A value that HttpWireSyntax.TryParseSwiftInt rejects leaves the earlier
                    // retry and the pending flag untouched.
                    if (HttpWireSyntax.TryParseSwiftInt(fieldValue, out retryValue))
                    {
                        pendingRetry = retryValue;
                        hasPendingFields = true;
                    }

                    break;
                case "data":
                    pendingDataLines.Add(fieldValue);
                    hasPendingFields = true;
                    break;
            }
        }

        private SseFrame FlushFrame()
        {
            try
            {
                if (!hasPendingFields) return null;
                // An event with only event, id or retry fields produces no frame, yet the finally
                // block still clears those fields.
                if (pendingDataLines.Count == 0) return null;
                // Data lines are joined with LF whatever line ending the stream used.
                return new SseFrame(string.Join("\n", pendingDataLines), pendingEvent, pendingId, pendingRetry);
            }
            finally
            {
                ResetPending();
            }
        }

        private void ResetPending()
        {
            pendingEvent = null;
            pendingId = null;
            pendingRetry = null;
            pendingDataLines = new List<string>();
            hasPendingFields = false;
        }
    }
}
