/*
 * Enumerates the reasons JSON-RPC decoding can fail, the three forms a JSON-RPC id can take, and
 * the value types a JSON value is classified into.
 */
using System;
using System.Text.Json;

namespace MelsaVel.Source.MCP.Wire
{
    public enum JsonRpcDecodingErrorKind
    {
        MissingJsonRpcVersion = 0,
        InvalidJsonRpcVersion,
        AmbiguousMessage,
        MissingMethod,
        MissingResultOrError,
        BatchUnsupported,
        Malformed
    }

    public enum JsonRpcIdKind
    {
        String = 0,
        Number,
        Null
    }

    public enum JsonValueType
    {
        Null = 0,
        Bool,
        Int,
        Double,
        String,
        Array,
        Object
    }
}
