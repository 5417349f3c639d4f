/*
 * Reports whether enough bytes were buffered to parse one request and, if so, its head, its body
 * and how many buffered bytes it used. Incomplete is one shared value with no head, an empty body
 * and zero consumed bytes. Complete requires a non-null head and body.
 */
using System;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// Outcome of attempting to parse one inbound HTTP request from buffered bytes.
    /// </summary>
    public sealed class HttpRequestParseResult
    {
        private static readonly HttpRequestParseResult IncompleteResult =
            new HttpRequestParseResult(false, null, Array.Empty<byte>(), 0);

        private HttpRequestParseResult(bool isComplete, HttpRequestHead head, byte[] body, int consumedBytes)
        {
            IsComplete = isComplete;
            Head = head;
            Body = body;
            ConsumedBytes = consumedBytes;
        }

        public static HttpRequestParseResult Incomplete => IncompleteResult;

        public static HttpRequestParseResult Complete(HttpRequestHead head, byte[] body, int consumedBytes)
        {
            if (head == null)
            {
                throw new ArgumentNullException("head");
            }
            if (body == null)
            {
                throw new ArgumentNullException("body");
            }
            // consumedBytes is stored as given and is not compared with the body length.
            return new HttpRequestParseResult(true, head, body, consumedBytes);
        }

        public bool IsComplete { get; }
        public HttpRequestHead Head { get; }
        public byte[] Body { get; }
        public int ConsumedBytes { get; }
    }
}
