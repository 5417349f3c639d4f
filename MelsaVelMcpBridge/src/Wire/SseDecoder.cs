using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// Incremental server-sent-event decoder: the framing layer between a
    /// Streamable HTTP response SSE stream and the request handler.
    ///
    /// Implements the EventSource field/dispatch rules: LF, CR and CRLF are
    /// all line terminators (CRLF is a single terminator even across a buffer
    /// boundary), comment lines and unknown fields are ignored, "data" values
    /// are concatenated with LF, an event with only "id"/"retry" metadata and
    /// no data dispatches nothing, and dispatch happens at a blank line
    /// without processing any trailing bytes after the final unterminated line.
    /// </summary>
    public sealed class SseDecoder
    {
        const int InitialCapacity = 4096;

        readonly object gate = new object();
        byte[] buffer = new byte[InitialCapacity];
        int bufferStart = 0;
        int bufferCount = 0;
        int scannedCount = 0;

        // The frame under construction: a blank line flushes it.
        string pendingEvent;
        string pendingId;
        long? pendingRetry;
        /// <summary>
        /// Held as separate lines and joined with LF only when a frame is dispatched.
        /// </summary>
        List<string> pendingDataLines = new List<string>();
        bool hasPendingFields;

        public SseDecoder()
        {
        }

        public List<SseFrame> Feed(byte[] chunk)
        {
            if (chunk == null) throw new ArgumentNullException("chunk");
            return Feed(chunk, 0, chunk.Length);
        }

        /// <summary>Feed an arbitrary chunk; returns the frames that completed.</summary>
        public List<SseFrame> Feed(byte[] chunk, int offset, int count)
        {
            if (chunk == null) throw new ArgumentNullException("chunk");
            if (offset < 0 || count < 0 || offset > chunk.Length - count)
                throw new ArgumentOutOfRangeException("count");

            // The buffer and pending frame are shared state; the lock keeps concurrent Feed calls
            // from interleaving lines.
            lock (gate)
            {
                Append(chunk, offset, count);
                var frames = new List<SseFrame>();
                string line;
                while (TakeLine(out line))
                {
                    // Only a blank line dispatches; bytes after the last terminator stay buffered
                    // until more arrive.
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

        void Append(byte[] chunk, int offset, int count)
        {
            if (count == 0) return;
            int required = bufferCount + count;
            // Grows or compacts only when the tail would run past the array end.
            if (bufferStart + required > buffer.Length)
            {
                // Reclaim the consumed prefix before growing.
                if (required <= buffer.Length)
                {
                    Buffer.BlockCopy(buffer, bufferStart, buffer, 0, bufferCount);
                }
                else
                {
                    // Doubling keeps repeated small appends amortized; a single huge chunk gets
                    // exactly what it needs.
                    var grown = new byte[Math.Max(required, buffer.Length * 2)];
                    Buffer.BlockCopy(buffer, bufferStart, grown, 0, bufferCount);
                    buffer = grown;
                }
                bufferStart = 0;
            }
            Buffer.BlockCopy(chunk, offset, buffer, bufferStart + bufferCount, count);
            bufferCount += count;
        }

        /// <summary>
        /// Removes the next complete line into `line` (without its terminator).
        /// A bare CR at the end of the buffered bytes never yields a line: the
        /// following byte may complete a CRLF terminator.
        /// </summary>
        bool TakeLine(out string line)
        {
            line = string.Empty;
            // Starts where the last scan stopped so bytes of a long unterminated line are not
            // rescanned on each chunk.
            for (int index = scannedCount; index < bufferCount; index++)
            {
                byte octet = buffer[bufferStart + index];
                if (octet == 0x0A) // LF
                {
                    line = DecodeLine(bufferStart, index);
                    Consume(index + 1);
                    return true;
                }
                if (octet == 0x0D) // CR
                {
                    int next = index + 1;
                    if (next == bufferCount)
                    {
                        // Rescan resumes at the CR so the next byte can decide whether it is CRLF.
                        scannedCount = index; // Retry with the next fed chunk.
                        return false;
                    }
                    // CRLF is consumed as one terminator; a bare CR followed
                    // by text still terminates.
                    line = DecodeLine(bufferStart, index);
                    Consume(buffer[bufferStart + next] == 0x0A ? next + 1 : index + 1);
                    return true;
                }
            }
            scannedCount = bufferCount;
            return false;
        }

        void Consume(int length)
        {
            bufferStart += length;
            bufferCount -= length;
            scannedCount = 0;
            // An empty buffer resets to the start so the next append needs no compaction.
            if (bufferCount == 0) bufferStart = 0;
        }

        // Strict UTF-8 decode; a line that fails to decode is treated as empty.
        string DecodeLine(int start, int length)
        {
            return HttpWireSyntax.DecodeStrictUtf8(buffer, start, length)
                   ?? string.Empty;
        }

        void ProcessLine(string line)
        {
            // Safe to index: empty lines are handled as dispatch before this is called.
            if (line[0] == ':') return; // A comment.

            string name;
            string value;
            int colon = line.IndexOf(':');
            if (colon >= 0)
            {
                name = line.Substring(0, colon);
                int valueStart = colon + 1;
                // Only one space after the colon is dropped; "data:  x" keeps " x".
                if (valueStart < line.Length && line[valueStart] == ' ') valueStart += 1;
                value = line.Substring(valueStart);
            }
            else
            {
                name = line;
                value = string.Empty;
            }

            switch (name)
            {
                case "event":
                    pendingEvent = value;
                    hasPendingFields = true;
                    break;
                case "id":
                    // Pending until blank-line dispatch; a frame without data drops it.
                    pendingId = value;
                    hasPendingFields = true;
                    break;
                case "retry":
                {
                    long retry;
                    // An unparseable retry value is ignored and does not mark the frame as having
                    // fields.
                    if (HttpWireSyntax.TryParseSwiftInt(value, out retry))
                    {
                        pendingRetry = retry;
                        hasPendingFields = true;
                    }
                    break;
                }
                case "data":
                    pendingDataLines.Add(value);
                    hasPendingFields = true;
                    break;
            }
        }

        SseFrame FlushFrame()
        {
            try
            {
                if (!hasPendingFields) return null;
                // A frame with fields but no data is dropped, and its id and retry are discarded
                // too.
                if (pendingDataLines.Count == 0) return null;
                return new SseFrame(string.Join("\n", pendingDataLines),
                                    pendingEvent,
                                    pendingId,
                                    pendingRetry);
            }
            finally
            {
                // Runs on every blank line, even when nothing is dispatched, so fields never leak
                // into the next frame.
                ResetPending();
            }
        }

        void ResetPending()
        {
            pendingEvent = null;
            pendingId = null;
            pendingRetry = null;
            // A new list is allocated here.
            pendingDataLines = new List<string>();
            hasPendingFields = false;
        }
    }
}
