/*
 * Defines the failure kinds an HTTP request parse can report and the HTTP methods it tells apart,
 * with Other as the catch-all member.
 */
namespace MelsaVel.Source.MCP.Wire
{
    public enum HttpRequestParseErrorKind
    {
        MalformedRequestLine = 0,
        MalformedHeader,
        UnsupportedHttpVersion,
        MissingHostHeader,
        BodyTooLarge,
        NonStrictLineEndings,
        HeaderTooLarge,
        UnsupportedTransferCoding
    }

    public enum HttpMethodKind
    {
        Get = 0,
        Post,
        Delete,
        Options,
        Put,
        Patch,
        Head,
        Other
    }
}
