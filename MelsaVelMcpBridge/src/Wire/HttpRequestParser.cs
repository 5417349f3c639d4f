/*
 * Turns the bytes received so far for one HTTP/1.x request into a finished request head plus body,
 * an Incomplete result that asks for more bytes, or an HttpRequestParseError naming what is wrong.
 * Parse first finds the CRLFCRLF that ends the header block within the header limit and rejects
 * any bare LF. It then splits the header block at strict CRLF pairs, reads the request line and
 * each header line, and checks Host, Transfer-Encoding and Content-Length before framing the body.
 * A well-formed Transfer-Encoding still ends in an unsupported-coding error, so only
 * Content-Length bodies or empty bodies get through. Each call starts from the segment start with
 * no state kept between calls, and HttpWireSyntax supplies the strict UTF-8 decoding, whitespace
 * and integer helpers.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace MelsaVel.Source.MCP.Wire
{
    public static class HttpRequestParser
    {
        /// <summary>
        /// Upper bound on where the CRLFCRLF terminator may start, counted from the segment start,
        /// so the request line and headers together span at most this many bytes (16384).
        /// </summary>
        public const int MaxHeaderSize = 16 * 1024;
        /// <summary>
        /// Largest Content-Length accepted (10485760 bytes); it is checked before the value is
        /// narrowed to int, and this bound keeps that cast in range.
        /// </summary>
        public const int MaxBodySize = 10 * 1024 * 1024;

        /// <summary>
        /// The CR LF CR LF sequence that ends the header block.
        /// </summary>
        private static readonly byte[] Crlfcrlf = { 13, 10, 13, 10 };
        /// <summary>
        /// Two line feeds in a row, the sign of lines or a blank line ended with bare LF instead of
        /// CRLF.
        /// </summary>
        private static readonly byte[] Lflf = { 10, 10 };

        public static HttpRequestParseResult Parse(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            return Parse(new ArraySegment<byte>(buffer));
        }

        /// <summary>
        /// Uses MaxHeaderSize as the header limit.
        /// </summary>
        public static HttpRequestParseResult Parse(ArraySegment<byte> buffer)
        {
            return Parse(buffer, MaxHeaderSize);
        }

        /// <summary>
        /// Returns Complete with the head, a copied body and the consumed length, or Incomplete
        /// while the terminator or the declared body has not fully arrived; malformed input throws.
        /// A maxHeaderBytes of zero allows the terminator only at the very start, which then fails
        /// as an empty request line.
        /// </summary>
        public static HttpRequestParseResult Parse(ArraySegment<byte> buffer, int maxHeaderBytes)
        {
            if (maxHeaderBytes < 0)
            {
                throw new ArgumentOutOfRangeException("maxHeaderBytes");
            }

            // A default ArraySegment has a null Array and is handled as an empty buffer, which
            // returns Incomplete.
            byte[] bytes = buffer.Array ?? Array.Empty<byte>();
            int offset = buffer.Array == null ? 0 : buffer.Offset;
            int count = buffer.Array == null ? 0 : buffer.Count;
            // terminator is relative to offset and only counts if it starts at or before
            // maxHeaderBytes; with a limit of 10, a CRLFCRLF starting at 11 is not found here.
            int terminator = FirstIndex(Crlfcrlf, bytes, offset, count, maxHeaderBytes);
            if (terminator >= 0)
            {
                // Searches only the bytes before the terminator; any LF LF there means lines were
                // ended with bare LFs, so the request is rejected as non-strict.
                int bareLineFeed = FirstIndex(Lflf, bytes, offset, Math.Min(count, terminator + 1), int.MaxValue);
                if (bareLineFeed >= 0 && bareLineFeed < terminator)
                {
                    throw new HttpRequestParseError(HttpRequestParseErrorKind.NonStrictLineEndings);
                }
            }
            else
            {
                // No terminator yet: look for LF LF in every byte that could still belong to a
                // header within the limit, which is maxHeaderBytes plus the three further bytes a
                // terminator starting at the limit spans. The long arithmetic keeps a limit of
                // int.MaxValue from overflowing. Example: limit 10 with 20 bytes buffered searches
                // the first 13.
                int searchLimit = (int)Math.Min((long)count, (long)maxHeaderBytes + Crlfcrlf.Length - 1L);
                if (FirstIndex(Lflf, bytes, offset, searchLimit, int.MaxValue) >= 0)
                {
                    throw new HttpRequestParseError(HttpRequestParseErrorKind.NonStrictLineEndings);
                }

                // More than maxHeaderBytes buffered with no terminator is too large, unless the
                // buffer ends in the first one to three bytes of a terminator that could still
                // start within the limit, since more data may complete it.
                if (count > maxHeaderBytes
                    && !HasPartialTerminator(bytes, offset, count, maxHeaderBytes))
                {
                    throw new HttpRequestParseError(HttpRequestParseErrorKind.HeaderTooLarge);
                }
                // Header block not finished yet.
                return HttpRequestParseResult.Incomplete;
            }

            int headerEnd = terminator;
            // bodyStart is the first byte after the blank line, relative to offset.
            int bodyStart = headerEnd + Crlfcrlf.Length;

            // Only the bytes before the terminator are split, so the last line returned is the
            // final header, or the request line when there are no headers.
            List<LineRange> rawLines = SplitStrictCrlf(bytes, offset, headerEnd);
            if (rawLines.Count == 0)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedRequestLine);
            }

            string path;
            string httpVersion;
            // The first line is the request line; path and version come back as written, without
            // normalisation.
            HttpMethod method = ParseRequestLine(bytes, rawLines[0].Start, rawLines[0].Length, out path, out httpVersion);

            List<(string, string)> headerPairs = new List<(string, string)>();
            for (int lineIndex = 1; lineIndex < rawLines.Count; lineIndex++)
            {
                LineRange line = rawLines[lineIndex];
                // Zero-length lines carry no header and are skipped.
                if (line.Length == 0)
                {
                    continue;
                }
                headerPairs.Add(ParseHeaderLine(bytes, line.Start, line.Length));
            }

            HttpHeaders headers = new HttpHeaders(headerPairs);
            // Host is checked before the framing headers, so a missing or bad Host is reported
            // even when the body headers are also wrong.
            ValidateHost(headers, httpVersion);

            IReadOnlyList<string> contentLengthFields = headers.Values("Content-Length");
            IReadOnlyList<string> transferEncodingFields = headers.Values("Transfer-Encoding");
            // Any Transfer-Encoding ends parsing. Together with Content-Length it is malformed
            // framing. Alone, it is syntax-checked so that a bad list reports MalformedHeader, and
            // a well-formed one still fails as unsupported, since no code here decodes chunked
            // bodies.
            if (transferEncodingFields.Count > 0)
            {
                if (contentLengthFields.Count > 0)
                {
                    throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                }
                ValidateTransferCodings(transferEncodingFields);
                throw new HttpRequestParseError(HttpRequestParseErrorKind.UnsupportedTransferCoding);
            }

            HttpRequestHead head = new HttpRequestHead(method, path, httpVersion, headers);

            if (contentLengthFields.Count > 0)
            {
                // All Content-Length fields and their comma-separated members must agree; see
                // ParseContentLength.
                long contentLength = ParseContentLength(contentLengthFields);

                // Compared as a long first, so the int cast below never truncates; the error
                // carries the limit and the declared length.
                if (contentLength > MaxBodySize)
                {
                    throw new HttpRequestParseError(HttpRequestParseErrorKind.BodyTooLarge, null, MaxBodySize, contentLength);
                }

                int bodyLength = (int)contentLength;
                // Bytes already buffered after the blank line; for example, count 120, bodyStart
                // 100 and Content-Length 30 leave 20, so the result is Incomplete.
                int remaining = count - bodyStart;
                if (remaining < bodyLength)
                {
                    return HttpRequestParseResult.Incomplete;
                }

                // The body is copied into a new array, so the result does not alias the caller's
                // buffer.
                byte[] body = new byte[bodyLength];
                Buffer.BlockCopy(bytes, offset + bodyStart, body, 0, bodyLength);
                // The last argument is the number of bytes this request occupies from the segment
                // start; bytes beyond it are not part of this request.
                return HttpRequestParseResult.Complete(head, body, bodyStart + bodyLength);
            }

            // With neither Content-Length nor Transfer-Encoding the body is empty and the request
            // ends at the blank line.
            return HttpRequestParseResult.Complete(head, Array.Empty<byte>(), bodyStart);
        }

        /// <summary>
        /// Reports whether the buffer's last one to three bytes are a prefix of CRLFCRLF whose
        /// start is no later than maxHeaderBytes. Example: limit 10 and 12 bytes ending in CR LF CR
        /// at relative 9 to 11: start 9 matches and is within the limit, so true. The scan begins
        /// at count minus 3 because FirstIndex would already have found a full four-byte match.
        /// </summary>
        private static bool HasPartialTerminator(byte[] bytes, int offset, int count, int maxHeaderBytes)
        {
            int firstStart = Math.Max(0, count - Crlfcrlf.Length + 1);
            int lastStart = Math.Min(count - 1, maxHeaderBytes);
            for (int start = firstStart; start <= lastStart; start++)
            {
                bool isTerminator = true;
                for (int index = start; index < count; index++)
                {
                    if (bytes[offset + index] != Crlfcrlf[index - start])
                    {
                        isTerminator = false;
                        break;
                    }
                }
                if (isTerminator)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads each field as a comma list of decimal digit strings and skips empty members; every
        /// value must be equal. So '5, 5' gives 5, while '5, 6', a sign, a space inside a number,
        /// or no value at all is MalformedHeader.
        /// </summary>
        private static long ParseContentLength(IReadOnlyList<string> fields)
        {
            long? value = null;
            foreach (string field in fields)
            {
                string[] members = field.Split(',');
                foreach (string member in members)
                {
                    string trimmed = TrimOws(member);
                    if (trimmed.Length == 0)
                    {
                        continue;
                    }
                    long parsed = 0;
                    foreach (char character in trimmed)
                    {
                        // Overflow guard: parsed*10+digit stays at or below long.MaxValue exactly
                        // when parsed is at most (long.MaxValue-digit)/10, so an over-long digit
                        // string fails before the multiply.
                        if (character < '0' || character > '9' || parsed > (long.MaxValue - (character - '0')) / 10L)
                        {
                            throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                        }
                        parsed = parsed * 10 + (character - '0');
                    }
                    if (value.HasValue && value.Value != parsed)
                    {
                        throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                    }
                    value = parsed;
                }
            }
            if (!value.HasValue)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
            }
            return value.Value;
        }

        /// <summary>
        /// HTTP/1.1, matched exactly and ordinally, needs a Host field; other versions may omit it.
        /// For any version, two or more Host fields, or one whose value fails IsValidHost, is
        /// MalformedHeader.
        /// </summary>
        private static void ValidateHost(HttpHeaders headers, string version)
        {
            IReadOnlyList<string> hostFields = headers.Values("Host");
            if (version == "HTTP/1.1" && hostFields.Count == 0)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MissingHostHeader);
            }
            if (hostFields.Count > 1 || (hostFields.Count == 1 && !IsValidHost(hostFields[0])))
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
            }
        }

        /// <summary>
        /// Checks a Host value as a host plus an optional port. An empty value passes. Otherwise
        /// the host is a bracketed IP literal or a reg-name of letters, digits, '-._~',
        /// sub-delimiters and %HH escapes, optionally followed by ':' and only digits, where zero
        /// digits also pass. 'example.com:8080' and '[::1]:80' pass; 'a b' and 'host:8x' fail.
        /// </summary>
        private static bool IsValidHost(string host)
        {
            if (host.Length == 0)
            {
                return true;
            }
            int colon = host.IndexOf(':');
            if (host[0] == '[')
            {
                int close = host.IndexOf(']');
                // close is -1 when there is no ']' and 1 for '[]'; neither leaves a literal to
                // check.
                if (close < 2)
                {
                    return false;
                }
                if (!IsIpLiteral(host.Substring(1, close - 1)))
                {
                    return false;
                }
                if (close == host.Length - 1)
                {
                    return true;
                }
                // Anything after ']' must begin the port.
                if (host[close + 1] != ':')
                {
                    return false;
                }
                // Points the shared port loop below at the character after this ':'.
                colon = close + 1;
            }
            else
            {
                // In a reg-name the first ':' starts the port, so only the text before it is
                // checked here.
                int authorityEnd = colon < 0 ? host.Length : colon;
                for (int index = 0; index < authorityEnd; index++)
                {
                    char current = host[index];
                    // A '%' counts only when two hex digits follow inside the host part; the loop
                    // then skips over them.
                    if (current == '%' && index + 2 < authorityEnd && IsHex(host[index + 1]) && IsHex(host[index + 2]))
                    {
                        index += 2;
                    }
                    else if (!IsRegNameCharacter(current))
                    {
                        return false;
                    }
                }
            }
            // With no ':' the colon >= 0 test stops the loop at once; otherwise every character
            // after the ':' must be a decimal digit.
            for (int index = colon + 1; colon >= 0 && index < host.Length; index++)
            {
                if (host[index] < '0' || host[index] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts the text between the brackets. That is either an IPv6 address as System.Net
        /// parses it, with no '%' zone suffix, or the form 'v' plus hex digits, a '.', then
        /// reg-name or ':' characters, such as 'v1.ab:cd'. IPv4 text parses but is rejected because
        /// its family is not InterNetworkV6.
        /// </summary>
        private static bool IsIpLiteral(string literal)
        {
            System.Net.IPAddress address;
            if (literal.IndexOf('%') < 0 && System.Net.IPAddress.TryParse(literal, out address)
                && address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return true;
            }
            if (literal.Length < 4 || (literal[0] != 'v' && literal[0] != 'V'))
            {
                return false;
            }
            int dot = literal.IndexOf('.');
            // Requires at least one hex digit after the 'v' (dot at 2 or more) and at least one
            // character after the dot.
            if (dot < 2 || dot == literal.Length - 1)
            {
                return false;
            }
            for (int index = 1; index < dot; index++)
            {
                if (!IsHex(literal[index]))
                {
                    return false;
                }
            }
            for (int index = dot + 1; index < literal.Length; index++)
            {
                if (!IsRegNameCharacter(literal[index]) && literal[index] != ':')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Letters, digits and the unreserved and sub-delimiter punctuation allowed in a reg-name.
        /// </summary>
        private static bool IsRegNameCharacter(char value)
        {
            return (value >= 'a' && value <= 'z') || (value >= 'A' && value <= 'Z')
                || (value >= '0' && value <= '9') || "-._~!$&'()*+,;=".IndexOf(value) >= 0;
        }

        private static bool IsHex(char value)
        {
            return (value >= '0' && value <= '9') || (value >= 'a' && value <= 'f') || (value >= 'A' && value <= 'F');
        }

        /// <summary>
        /// Reads all Transfer-Encoding fields as one comma list and skips empty members. Each
        /// member is a token with optional ';name=value' parameters, whose value is a token or a
        /// quoted string. chunked must be present, must come last and may take no parameters. It
        /// returns only for a valid list and throws MalformedHeader otherwise: 'gzip, chunked'
        /// passes, while 'chunked, gzip' and 'gzip' fail.
        /// </summary>
        private static void ValidateTransferCodings(IReadOnlyList<string> fields)
        {
            // Joining with ',' makes several fields behave exactly like one comma-separated field.
            string value = string.Join(",", fields);
            int index = 0;
            bool finalChunked = false;
            while (true)
            {
                SkipOws(value, ref index);
                if (index == value.Length)
                {
                    if (!finalChunked)
                    {
                        throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                    }
                    return;
                }
                if (value[index] == ',')
                {
                    index++;
                    continue;
                }

                int tokenStart = index;
                // A token read after chunked means chunked was not last.
                if (!ReadToken(value, ref index) || finalChunked)
                {
                    throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                }
                // Reset for each member, so it ends true only if the last member read was chunked.
                finalChunked = string.Equals(value.Substring(tokenStart, index - tokenStart), "chunked", StringComparison.OrdinalIgnoreCase);
                SkipOws(value, ref index);

                while (index < value.Length && value[index] == ';')
                {
                    // chunked takes no parameters.
                    if (finalChunked)
                    {
                        throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                    }
                    index++;
                    SkipOws(value, ref index);
                    if (!ReadToken(value, ref index))
                    {
                        throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                    }
                    SkipOws(value, ref index);
                    // Checks and consumes the '=' in one step; a missing '=' or the end of the
                    // text fails.
                    if (index == value.Length || value[index++] != '=')
                    {
                        throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                    }
                    SkipOws(value, ref index);
                    if (!ReadToken(value, ref index) && !ReadQuotedString(value, ref index))
                    {
                        throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                    }
                    SkipOws(value, ref index);
                }
                // The end right after a member sends control back to the loop top, which sees the
                // end and checks that chunked came last.
                if (index == value.Length)
                {
                    continue;
                }
                // A member must be followed by ',' or the end; anything else falls through to the
                // throw below.
                if (value[index++] != ',')
                {
                    break;
                }
            }
            throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
        }

        /// <summary>
        /// Advances over HTTP token characters (letters, digits and the listed punctuation) and
        /// returns whether at least one was read; index stops at the first non-token character and
        /// does not move on failure.
        /// </summary>
        private static bool ReadToken(string text, ref int index)
        {
            int start = index;
            while (index < text.Length && ((text[index] >= 'a' && text[index] <= 'z')
                || (text[index] >= 'A' && text[index] <= 'Z') || (text[index] >= '0' && text[index] <= '9')
                || "!#$%&'*+-.^_`|~".IndexOf(text[index]) >= 0))
            {
                index++;
            }
            return index > start;
        }

        /// <summary>
        /// Consumes a double-quoted string that starts at index, honouring backslash escapes.
        /// Control characters other than tab, and DEL, fail even when escaped, as does a missing
        /// closing quote. On false, index may already have moved past the opening quote.
        /// </summary>
        private static bool ReadQuotedString(string text, ref int index)
        {
            if (index >= text.Length || text[index] != '"')
            {
                return false;
            }
            index++;
            while (index < text.Length)
            {
                char current = text[index++];
                if (current == '"')
                {
                    return true;
                }
                if (current == '\\')
                {
                    if (index == text.Length)
                    {
                        return false;
                    }
                    current = text[index++];
                }
                // By operator precedence this reads as (control character and not tab) or DEL.
                if (current < ' ' && current != '\t' || current == 127)
                {
                    return false;
                }
            }
            return false;
        }

        private static void SkipOws(string text, ref int index)
        {
            while (index < text.Length && (text[index] == ' ' || text[index] == '\t'))
            {
                index++;
            }
        }

        /// <summary>
        /// Trims only space and tab, unlike TrimSwiftWhitespaces.
        /// </summary>
        private static string TrimOws(string value)
        {
            return value.Trim(' ', '\t');
        }

        /// <summary>
        /// Splits the header block into lines ended by CR LF and returns absolute start positions
        /// with lengths that exclude the CRLF. A CR not followed by LF is MalformedHeader, and an
        /// LF not preceded by CR is NonStrictLineEndings. The text after the last CRLF is always
        /// added as a final line, even if empty, so the list is never empty. Example: 'A\r\nB' at
        /// offset 0 gives (0,1) and (3,1).
        /// </summary>
        private static List<LineRange> SplitStrictCrlf(byte[] bytes, int offset, int count)
        {
            List<LineRange> lines = new List<LineRange>();
            int start = offset;
            int end = offset + count;
            int cursor = offset;
            while (cursor < end)
            {
                byte current = bytes[cursor];
                if (current == 13)
                {
                    int next = cursor + 1;
                    if (next >= end)
                    {
                        throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                    }
                    if (bytes[next] != 10)
                    {
                        throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
                    }
                    lines.Add(new LineRange(start, cursor - start));
                    cursor = next + 1;
                    start = cursor;
                    continue;
                }
                if (current == 10)
                {
                    throw new HttpRequestParseError(HttpRequestParseErrorKind.NonStrictLineEndings);
                }
                cursor++;
            }
            lines.Add(new LineRange(start, end - start));
            return lines;
        }

        /// <summary>
        /// Decodes the line as strict UTF-8 and splits it on single spaces into at most three
        /// parts. The version part keeps any later spaces, and two adjacent spaces give an empty
        /// part and fail. The version must start with 'HTTP/' and is otherwise returned as written;
        /// HttpMethod.FromRawValue resolves the method text.
        /// </summary>
        private static HttpMethod ParseRequestLine(byte[] bytes, int start, int length, out string path, out string httpVersion)
        {
            string line = HttpWireSyntax.DecodeStrictUtf8(bytes, start, length);
            if (line == null)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedRequestLine);
            }
            string[] parts = line.Split(new[] { ' ' }, 3);
            if (parts.Length != 3)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedRequestLine);
            }
            string methodToken = parts[0];
            path = parts[1];
            httpVersion = parts[2];

            if (methodToken.Length == 0 || path.Length == 0 || httpVersion.Length == 0)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedRequestLine);
            }
            if (!httpVersion.StartsWith("HTTP/", StringComparison.Ordinal))
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.UnsupportedHttpVersion, httpVersion);
            }

            return HttpMethod.FromRawValue(methodToken);
        }

        /// <summary>
        /// Splits at the first ':'. The name must be non-empty with no space or tab, so 'Host : x'
        /// is rejected. Host, Content-Length and Transfer-Encoding, matched ignoring case, have
        /// their values trimmed of space and tab only. Other values go through
        /// TrimSwiftWhitespaces, which also strips Unicode space separators.
        /// </summary>
        private static (string, string) ParseHeaderLine(byte[] bytes, int start, int length)
        {
            string line = HttpWireSyntax.DecodeStrictUtf8(bytes, start, length);
            if (line == null)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
            }
            int colon = line.IndexOf(':');
            if (colon < 0)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
            }
            string name = line.Substring(0, colon);
            if (name.Length == 0)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
            }
            if (name.IndexOf(' ') >= 0 || name.IndexOf('\t') >= 0)
            {
                throw new HttpRequestParseError(HttpRequestParseErrorKind.MalformedHeader);
            }
            string value = line.Substring(colon + 1);
            string trimmedValue = string.Equals(name, "Host", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                ? TrimOws(value)
                : HttpWireSyntax.TrimSwiftWhitespaces(value);
            return (name, trimmedValue);
        }

        /// <summary>
        /// Returns the position, relative to offset, of the first needle occurrence that fits
        /// inside count bytes and starts at or before maxStart, or -1. Example: CR LF CR LF with
        /// count 10 and maxStart 3 tries starts 0 to 3 only.
        /// </summary>
        private static int FirstIndex(byte[] needle, byte[] haystack, int offset, int count, int maxStart)
        {
            if (needle.Length == 0 || count < needle.Length)
            {
                return -1;
            }
            int lastStart = Math.Min(count - needle.Length, maxStart);
            byte first = needle[0];
            for (int relative = 0; relative <= lastStart; relative++)
            {
                if (haystack[offset + relative] != first)
                {
                    continue;
                }
                bool ok = true;
                for (int nIndex = 1; nIndex < needle.Length; nIndex++)
                {
                    if (haystack[offset + relative + nIndex] != needle[nIndex])
                    {
                        ok = false;
                        break;
                    }
                }
                if (ok)
                {
                    return relative;
                }
            }
            return -1;
        }

        /// <summary>
        /// A line's absolute start in the array and its length without the CRLF.
        /// </summary>
        private struct LineRange
        {
            public LineRange(int start, int length)
            {
                Start = start;
                Length = length;
            }

            public int Start { get; }
            public int Length { get; }
        }
    }

    /// <summary>
    /// Text helpers for the parser: strict UTF-8 decoding, whitespace trimming and signed integer
    /// parsing.
    /// </summary>
    internal static class HttpWireSyntax
    {
        /// <summary>
        /// The second constructor argument makes invalid byte sequences throw instead of becoming
        /// replacement characters.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);

        /// <summary>
        /// Returns null instead of throwing for invalid UTF-8 or an out-of-range span; a zero
        /// length returns the empty string without touching the array.
        /// </summary>
        public static string DecodeStrictUtf8(byte[] bytes, int start, int length)
        {
            if (length == 0)
            {
                return string.Empty;
            }

            try
            {
                return StrictUtf8.GetString(bytes, start, length);
            }
            catch (System.Text.DecoderFallbackException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Trims leading and trailing tabs and Unicode space-separator characters such as ' ' and
        /// the no-break space; CR and LF are not trimmed. The same instance comes back when nothing
        /// is removed.
        /// </summary>
        public static string TrimSwiftWhitespaces(string value)
        {
            int start = 0;
            int end = value.Length;
            while (start < end && IsSwiftWhitespace(value[start]))
            {
                start++;
            }
            while (end > start && IsSwiftWhitespace(value[end - 1]))
            {
                end--;
            }
            return start == 0 && end == value.Length ? value : value.Substring(start, end - start);
        }

        /// <summary>
        /// Parses an optional '+' or '-' followed by one or more decimal digits into a long,
        /// returning false for anything else or on overflow. The value is built negated so that
        /// long.MinValue fits: '-9223372036854775808' succeeds, while '9223372036854775808' fails
        /// at the final negation check.
        /// </summary>
        public static bool TryParseSwiftInt(string text, out long value)
        {
            value = 0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            int index = 0;
            bool negative = false;
            if (text[0] == '+' || text[0] == '-')
            {
                negative = text[0] == '-';
                index = 1;
            }
            if (index >= text.Length)
            {
                return false;
            }

            long magnitude = 0;
            for (; index < text.Length; index++)
            {
                char digitCharacter = text[index];
                if (digitCharacter < '0' || digitCharacter > '9')
                {
                    return false;
                }
                int digit = digitCharacter - '0';
                // magnitude*10-digit stays at or above long.MinValue exactly when magnitude is at
                // least (long.MinValue+digit)/10, because C# integer division rounds toward zero.
                if (magnitude < (long.MinValue + digit) / 10)
                {
                    return false;
                }
                magnitude = magnitude * 10 - digit;
            }

            if (negative)
            {
                value = magnitude;
                return true;
            }
            if (magnitude == long.MinValue)
            {
                return false;
            }

            value = -magnitude;
            return true;
        }

        /// <summary>
        /// True for a tab or any character in Unicode category SpaceSeparator.
        /// </summary>
        private static bool IsSwiftWhitespace(char c)
        {
            return c == '\t' || System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                == System.Globalization.UnicodeCategory.SpaceSeparator;
        }
    }
}
