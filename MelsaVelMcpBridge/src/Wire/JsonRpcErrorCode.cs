/*
 * Numeric JSON-RPC error codes: the five standard codes from -32700 to -32603, then application
 * codes counting down from -32000 to -32009 inside the server-error range, plus a test for that
 * range.
 */
namespace MelsaVel.Source.MCP.Wire
{
    public static class JsonRpcErrorCode
    {
        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        public const int InternalError = -32603;

        public const int ServerError = -32000;
        public const int SessionNotFound = -32001;
        public const int RequestCancelled = -32002;
        public const int RequestTimeout = -32003;
        public const int ResourceNotFound = -32004;
        public const int TooLarge = -32005;
        public const int ServerDisabled = -32006;
        public const int Forbidden = -32007;
        public const int Expired = -32008;
        public const int Unauthenticated = -32009;

        /// <summary>
        /// Inclusive bounds: IsInServerErrorRange(-32005) is true, while -32100 and -32603 are
        /// false.
        /// </summary>
        public const int ServerErrorRangeLower = -32099;
        public const int ServerErrorRangeUpper = -32000;

        public static bool IsInServerErrorRange(int code)
        {
            return code >= ServerErrorRangeLower && code <= ServerErrorRangeUpper;
        }
    }
}
