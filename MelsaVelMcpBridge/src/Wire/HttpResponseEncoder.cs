/*
 * Serialises an HTTP/1.1 response into one UTF-8 byte array: the status line, the given headers in
 * order, a Content-Length header when the head has none and a body is given, a blank line, then
 * the body bytes. HttpStatus is a status code with its reason phrase, compared by value, with
 * shared instances for common codes. HttpResponseHead pairs a status with the headers that Encode
 * writes.
 */
using System;
using System.Globalization;
using System.Text;

namespace MelsaVel.Source.MCP.Wire
{
    public static class HttpResponseEncoder
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// A null body adds no Content-Length, while an empty array adds 'Content-Length: 0'; in
        /// both cases only the header bytes are returned. Header names and values are written
        /// verbatim, with no escaping or checks.
        /// </summary>
        public static byte[] Encode(HttpResponseHead head, byte[] body)
        {
            if (head == null)
            {
                throw new ArgumentNullException("head");
            }

            StringBuilder builder = new StringBuilder();
            // The version is always HTTP/1.1 and the code is formatted with the invariant culture,
            // giving for example 'HTTP/1.1 404 Not Found' and a CRLF.
            builder.Append("HTTP/1.1 ")
                .Append(head.Status.Code.ToString(CultureInfo.InvariantCulture))
                .Append(' ')
                .Append(head.Status.ReasonPhrase)
                .Append("\r\n");

            // A Content-Length already in the head is kept as given and is not checked against the
            // body length.
            bool hasContentLength = head.Headers.Contains("Content-Length");

            foreach (var kvp in head.Headers.All)
            {
                string name = kvp.Item1;
                string value = kvp.Item2;
                builder.Append(name).Append(": ").Append(value).Append("\r\n");
            }

            if (body != null && !hasContentLength)
            {
                builder.Append("Content-Length: ")
                    .Append(body.Length.ToString(CultureInfo.InvariantCulture))
                    .Append("\r\n");
            }

            builder.Append("\r\n");

            // The header text is built first and encoded once, then joined with the body in a
            // single buffer; a 5-byte body after 40 header bytes yields a 45-byte array.
            byte[] headerBytes = Utf8.GetBytes(builder.ToString());
            if (body == null || body.Length == 0)
            {
                return headerBytes;
            }

            byte[] packet = new byte[headerBytes.Length + body.Length];
            Buffer.BlockCopy(headerBytes, 0, packet, 0, headerBytes.Length);
            Buffer.BlockCopy(body, 0, packet, headerBytes.Length, body.Length);
            return packet;
        }
    }

    /// <summary>
    /// A status code plus reason phrase with value equality. Two instances are equal only when the
    /// code and the phrase both match ordinally, so new HttpStatus(404, "Not found") differs from
    /// NotFound.
    /// </summary>
    public sealed class HttpStatus : System.IEquatable<HttpStatus>
    {
        private static readonly HttpStatus OkStatus = new HttpStatus(200, "OK");
        private static readonly HttpStatus AcceptedStatus = new HttpStatus(202, "Accepted");
        private static readonly HttpStatus NoContentStatus = new HttpStatus(204, "No Content");
        private static readonly HttpStatus BadRequestStatus = new HttpStatus(400, "Bad Request");
        private static readonly HttpStatus UnauthorizedStatus = new HttpStatus(401, "Unauthorized");
        private static readonly HttpStatus ForbiddenStatus = new HttpStatus(403, "Forbidden");
        private static readonly HttpStatus NotFoundStatus = new HttpStatus(404, "Not Found");
        private static readonly HttpStatus MethodNotAllowedStatus = new HttpStatus(405, "Method Not Allowed");
        private static readonly HttpStatus NotAcceptableStatus = new HttpStatus(406, "Not Acceptable");
        private static readonly HttpStatus PayloadTooLargeStatus = new HttpStatus(413, "Payload Too Large");
        private static readonly HttpStatus UnsupportedMediaTypeStatus = new HttpStatus(415, "Unsupported Media Type");
        private static readonly HttpStatus TooManyRequestsStatus = new HttpStatus(429, "Too Many Requests");
        private static readonly HttpStatus InternalServerErrorStatus = new HttpStatus(500, "Internal Server Error");
        private static readonly HttpStatus NotImplementedStatus = new HttpStatus(501, "Not Implemented");
        private static readonly HttpStatus ServiceUnavailableStatus = new HttpStatus(503, "Service Unavailable");

        /// <summary>
        /// The code is not range-checked; reasonPhrase must be non-null.
        /// </summary>
        public HttpStatus(int code, string reasonPhrase)
        {
            Code = code;
            this.ReasonPhrase = reasonPhrase ?? throw new System.ArgumentNullException("reasonPhrase");
        }

        public int Code { get; }
        public string ReasonPhrase { get; }

        public static HttpStatus Ok { get { return OkStatus; } }
        public static HttpStatus Accepted { get { return AcceptedStatus; } }
        public static HttpStatus NoContent { get { return NoContentStatus; } }
        public static HttpStatus BadRequest { get { return BadRequestStatus; } }
        public static HttpStatus Unauthorized { get { return UnauthorizedStatus; } }
        public static HttpStatus Forbidden { get { return ForbiddenStatus; } }
        public static HttpStatus NotFound { get { return NotFoundStatus; } }
        public static HttpStatus MethodNotAllowed { get { return MethodNotAllowedStatus; } }
        public static HttpStatus NotAcceptable { get { return NotAcceptableStatus; } }
        public static HttpStatus PayloadTooLarge { get { return PayloadTooLargeStatus; } }
        public static HttpStatus UnsupportedMediaType { get { return UnsupportedMediaTypeStatus; } }
        public static HttpStatus TooManyRequests { get { return TooManyRequestsStatus; } }
        public static HttpStatus InternalServerError { get { return InternalServerErrorStatus; } }
        public static HttpStatus NotImplemented { get { return NotImplementedStatus; } }
        public static HttpStatus ServiceUnavailable { get { return ServiceUnavailableStatus; } }

        public bool Equals(HttpStatus other)
        {
            if (object.ReferenceEquals(this, other)) return true;
            if ((object)other == null) return false;
            return Code == other.Code && string.Equals(ReasonPhrase, other.ReasonPhrase, System.StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HttpStatus);
        }

        public override int GetHashCode()
        {
            // Combines the code with the ordinal hash of the phrase, the same two fields Equals
            // compares.
            return Code * 397 ^ System.StringComparer.Ordinal.GetHashCode(ReasonPhrase);
        }

        /// <summary>
        /// Null-aware: two nulls are equal, and null never equals an instance.
        /// </summary>
        public static bool operator ==(HttpStatus left, HttpStatus right)
        {
            if ((object)left != null) return left.Equals(right);
            return (object)right == null;
        }

        public static bool operator !=(HttpStatus left, HttpStatus right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Gives code then phrase, such as '200 OK'.
        /// </summary>
        public override string ToString()
        {
            return Code.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + ReasonPhrase;
        }
    }
    /// <summary>
    /// The status and headers that Encode writes; both are required and fixed after construction.
    /// </summary>
    public sealed class HttpResponseHead
    {
        public HttpResponseHead(HttpStatus status, HttpHeaders headers)
        {
            Status = status ?? throw new ArgumentNullException(nameof(status));
            Headers = headers ?? throw new ArgumentNullException(nameof(headers));
        }

        public HttpStatus Status { get; }
        public HttpHeaders Headers { get; }
    }

}
