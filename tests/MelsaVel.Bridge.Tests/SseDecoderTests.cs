using System.Collections.Generic;
using System.Text;
using MelsaVel.Source.MCP.Wire;
using Xunit;

namespace MelsaVel.Bridge.Tests
{
    public class SseDecoderTests
    {
        static List<SseFrame> FeedInChunks(string stream, int chunkSize)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(stream);
            var decoder = new SseDecoder();
            var frames = new List<SseFrame>();
            for (int offset = 0; offset < bytes.Length; offset += chunkSize)
            {
                frames.AddRange(decoder.Feed(bytes, offset, System.Math.Min(chunkSize, bytes.Length - offset)));
            }
            return frames;
        }

        /// <summary>
        /// LF, CR and CRLF all end a line, and a CRLF split between two chunks still counts once
        /// (it must not read as an extra blank line that dispatches early); a CR at the end of what
        /// came so far waits for the next byte.
        /// </summary>
        [Theory]
        [InlineData("\n")]
        [InlineData("\r")]
        [InlineData("\r\n")]
        public void LineEndingsAndChunkBordersDoNotChangeTheFrames(string eol)
        {
            string stream = "event: message" + eol + "data: {\"a\":1}" + eol + "data: {\"b\":2}" + eol + eol
                + "data: second" + eol + eol + ": more to come" + eol;
            var expected = new[]
            {
                new SseFrame("{\"a\":1}\n{\"b\":2}", "message"),
                new SseFrame("second"),
            };
            foreach (int chunkSize in new[] { 1, 2, 3, 1000 })
            {
                Assert.Equal(expected, FeedInChunks(stream, chunkSize));
            }
        }

        /// <summary>
        /// Comments and unknown fields are ignored, one space after the colon is dropped, a bad
        /// retry is ignored, a frame without data dispatches nothing and leaks nothing into the
        /// next, and an unterminated last frame is held back.
        /// </summary>
        [Fact]
        public void FieldsFollowTheEventSourceRules()
        {
            string stream =
                ": keep-alive comment\n"
                + "id: 7\nretry: 3000\n\n"
                + "foo: bar\ndata:  two spaces\ndata\nretry: soon\nid: 8\n\n"
                + "data: never dispatched\n";
            Assert.Equal(new[] { new SseFrame(" two spaces\n", null, "8") }, FeedInChunks(stream, 1000));
        }
    }
}
