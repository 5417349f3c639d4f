/*
 * HTTP method kinds with Other as the catch-all member, and the ways request parsing can fail,
 * including non-strict line endings, size limits and unsupported transfer codings.
 */
using System.Net.Security;
using System.Net.Sockets;

namespace MelsaVel.Source.MCP.Wire
{
    public enum HttpMethodKind
    {
        Get,
        Post,
        Delete,
        Options,
        Put,
        Patch,
        Head,
        Other
    }

    public enum HttpRequestParseErrorKind
    {
        MalformedRequestLine,
        MalformedHeader,
        UnsupportedHttpVersion,
        MissingHostHeader,
        BodyTooLarge,
        NonStrictLineEndings,
        HeaderTooLarge,
        UnsupportedTransferCoding
    }
}
