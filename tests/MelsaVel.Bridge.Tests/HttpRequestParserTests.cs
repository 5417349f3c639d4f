/*
 * Tests the incremental HTTP/1.1 request parser. Parse takes whatever bytes have arrived so far
 * and returns either an incomplete result, or a complete head and body with the number of bytes
 * used. It throws HttpRequestParseError, with a kind, for any framing it refuses. The cases cover
 * requests whose length or header meaning could be read in two ways, plus the size limits for
 * headers and body.
 */
using System;
using System.Linq;
using System.Text;
using MelsaVel.Source.MCP.Wire;
using Xunit;

namespace MelsaVel.Bridge.Tests
{
    public class HttpRequestParserTests
    {
        /// <summary>
        /// Every prefix of a request is Incomplete; the whole one gives head, body and the bytes it
        /// used, leaving a pipelined next request unread.
        /// </summary>
        [Fact]
        public void ARequestIsCompleteOnlyWithItsWholeBodyAndConsumesNoMore()
        {
            // A Content-Length list of equal values, "5, 5", is accepted as 5, and the session
            // header's padded value is expected back trimmed.
            const string request = "POST /mcp HTTP/1.1\r\nHost: 127.0.0.1:4711\r\nContent-Length: 5, 5\r\n"
                + "Mcp-Session-Id:  s1 \r\n\r\nhello";
            // The trailing GET line starts a second, pipelined request in the same buffer.
            byte[] bytes = Encoding.ASCII.GetBytes(request + "GET / HTTP/1.1\r\n");
            // Every shorter prefix, including the empty one, must come back incomplete and never
            // as an error.
            for (int length = 0; length < request.Length; length++)
            {
                Assert.False(HttpRequestParser.Parse(new ArraySegment<byte>(bytes, 0, length)).IsComplete, "prefix " + length);
            }

            HttpRequestParseResult result = HttpRequestParser.Parse(bytes);
            Assert.True(result.IsComplete);
            Assert.Equal(HttpMethod.Post, result.Head.Method);
            Assert.Equal("/mcp", result.Head.Path);
            // Lookup is case-insensitive: the header was sent as Mcp-Session-Id and is read back
            // in lower case.
            Assert.Equal("s1", result.Head.Headers.Value("mcp-session-id"));
            Assert.Equal("hello", Encoding.ASCII.GetString(result.Body));
            // ConsumedBytes stops at the end of the first body, so a caller can drop exactly these
            // bytes and keep the GET for the next Parse.
            Assert.Equal(request.Length, result.ConsumedBytes);
        }

        /// <summary>
        /// A bare LF is refused even when mixed with CRLF. A Content-Length list with differing
        /// values, or with a sign, is malformed. 10485761 is one byte over 10 MiB. Chunked not
        /// being the last coding is unsupported, a coding after chunked is malformed, and chunked
        /// together with Content-Length is malformed.
        /// </summary>
        [Theory]
        [InlineData("POST /mcp HTTP/1.1\nHost: a\n\n", HttpRequestParseErrorKind.NonStrictLineEndings)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost: a\nX: b\r\n\r\n", HttpRequestParseErrorKind.NonStrictLineEndings)]
        [InlineData("POST /mcp\r\nHost: a\r\n\r\n", HttpRequestParseErrorKind.MalformedRequestLine)]
        [InlineData("POST /mcp SPDY/3\r\nHost: a\r\n\r\n", HttpRequestParseErrorKind.UnsupportedHttpVersion)]
        [InlineData("POST /mcp HTTP/1.1\r\nContent-Length: 0\r\n\r\n", HttpRequestParseErrorKind.MissingHostHeader)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost: a\r\nHost: b\r\n\r\n", HttpRequestParseErrorKind.MalformedHeader)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost : a\r\n\r\n", HttpRequestParseErrorKind.MalformedHeader)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost: a b\r\n\r\n", HttpRequestParseErrorKind.MalformedHeader)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost: a\r\nContent-Length: 5, 6\r\n\r\n", HttpRequestParseErrorKind.MalformedHeader)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost: a\r\nContent-Length: +5\r\n\r\n", HttpRequestParseErrorKind.MalformedHeader)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost: a\r\nContent-Length: 10485761\r\n\r\n", HttpRequestParseErrorKind.BodyTooLarge)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost: a\r\nTransfer-Encoding: gzip, chunked\r\n\r\n", HttpRequestParseErrorKind.UnsupportedTransferCoding)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost: a\r\nTransfer-Encoding: chunked, gzip\r\n\r\n", HttpRequestParseErrorKind.MalformedHeader)]
        [InlineData("POST /mcp HTTP/1.1\r\nHost: a\r\nTransfer-Encoding: chunked\r\nContent-Length: 1\r\n\r\n", HttpRequestParseErrorKind.MalformedHeader)]
        public void FramingThatCouldBeReadTwoWaysIsRejected(string request, HttpRequestParseErrorKind kind)
        {
            var error = Assert.Throws<HttpRequestParseError>(() => HttpRequestParser.Parse(Encoding.ASCII.GetBytes(request)));
            Assert.Equal(kind, error.Kind);
        }

        /// <summary>A header block past 16 KiB fails at once, unless its tail may still begin the terminator.</summary>
        [Fact]
        public void AnOverlongHeaderBlockIsRejected()
        {
            // The header line has no terminator at all, yet it already exceeds the limit, so the
            // parser throws instead of waiting for more bytes.
            string head = "GET / HTTP/1.1\r\nX: " + new string('a', HttpRequestParser.MaxHeaderSize);
            var error = Assert.Throws<HttpRequestParseError>(() => HttpRequestParser.Parse(Encoding.ASCII.GetBytes(head)));
            Assert.Equal(HttpRequestParseErrorKind.HeaderTooLarge, error.Kind);

            // "GET / HTTP/1.1\r\n" is 16 bytes, "Host: a\r\n" is 9 and "X: " is 3, 28 in all, so
            // the filler brings the block to exactly MaxHeaderSize. The "\r\n\r" tail adds 3
            // bytes, and because it could still become "\r\n\r\n" the result must be incomplete
            // rather than an error.
            byte[] atLimit = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: a\r\nX: " + new string('a', HttpRequestParser.MaxHeaderSize - 28) + "\r\n\r");
            Assert.Equal(HttpRequestParser.MaxHeaderSize + 3, atLimit.Length);
            Assert.False(HttpRequestParser.Parse(atLimit).IsComplete);
        }
    }
}
