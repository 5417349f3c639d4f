/*
 * Holds the parsed method, request target, version string and headers of one HTTP request, without
 * a body, and its constructor rejects null for any of them.
 */
using System;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// Parsed HTTP request line and headers, without the message body.
    /// </summary>
    public sealed class HttpRequestHead
    {
        public HttpRequestHead(HttpMethod method, string path, string httpVersion, HttpHeaders headers)
        {
            Method = method ?? throw new ArgumentNullException("method");
            Path = path ?? throw new ArgumentNullException("path");
            HttpVersion = httpVersion ?? throw new ArgumentNullException("httpVersion");
            Headers = headers ?? throw new ArgumentNullException("headers");
        }

        public HttpMethod Method { get; }
        public string Path { get; }
        public string HttpVersion { get; }
        public HttpHeaders Headers { get; }
    }
}
