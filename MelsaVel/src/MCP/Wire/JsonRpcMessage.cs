/*
 * JSON-RPC id kinds (string, number or null) and the reasons decoding a message can fail,
 * unsupported batches among them.
 */
using System;

namespace MelsaVel.Source.MCP.Wire
{
    public enum JsonRpcIdKind
    {
        String,
        Number,
        Null
    }

    public enum JsonRpcDecodingErrorKind
    {
        MissingJsonRpcVersion,
        InvalidJsonRpcVersion,
        AmbiguousMessage,
        MissingMethod,
        MissingResultOrError,
        BatchUnsupported,
        Malformed
    }
}
