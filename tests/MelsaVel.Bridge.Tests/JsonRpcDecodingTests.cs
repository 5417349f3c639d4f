/*
 * Tests how JsonRpcCodec.Decode reports broken input: each case throws JsonRpcDecodingError with
 * its own kind, and the message text is compared exactly, so rewording any decoder message breaks
 * these tests. It also covers text that is not JSON, which keeps the parser's exception as the
 * inner one, and how the presence of an id separates requests from notifications.
 */
using System.Text;
using MelsaVel.Source.MCP.Wire;
using Xunit;

namespace MelsaVel.Bridge.Tests
{
    public class JsonRpcDecodingTests
    {
        /// <summary>
        /// Ordering the cases fix: whitespace alone counts as a missing version rather than as
        /// malformed input. An unclosed array is still reported as a batch, so the batch check runs
        /// before the whole text is parsed. A wrong version is reported, with its value, even
        /// though that message mixes a method with a result. A method or a result alongside an
        /// error is ambiguous. An id with neither a result nor an error lacks one, and params
        /// without a method lacks a method.
        /// </summary>
        [Theory]
        [InlineData(" \r\n", JsonRpcDecodingErrorKind.MissingJsonRpcVersion, "missingJsonRpcVersion")]
        [InlineData("{\"method\":\"ping\"}", JsonRpcDecodingErrorKind.MissingJsonRpcVersion, "missingJsonRpcVersion")]
        [InlineData(" [{\"jsonrpc\":\"2.0\",\"method\":\"ping\"}", JsonRpcDecodingErrorKind.BatchUnsupported, "batchUnsupported")]
        [InlineData("{\"jsonrpc\":\"1.0\",\"method\":\"ping\",\"result\":1}", JsonRpcDecodingErrorKind.InvalidJsonRpcVersion, "invalidJsonRpcVersion(\"1.0\")")]
        [InlineData("{\"jsonrpc\":2,\"method\":\"ping\"}", JsonRpcDecodingErrorKind.Malformed, "Expected to decode String but found a number instead.")]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\",\"error\":{}}", JsonRpcDecodingErrorKind.AmbiguousMessage, "ambiguousMessage")]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":1,\"error\":{}}", JsonRpcDecodingErrorKind.AmbiguousMessage, "ambiguousMessage")]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1}", JsonRpcDecodingErrorKind.MissingResultOrError, "missingResultOrError")]
        [InlineData("{\"jsonrpc\":\"2.0\",\"params\":{}}", JsonRpcDecodingErrorKind.MissingMethod, "missingMethod")]
        [InlineData("null", JsonRpcDecodingErrorKind.Malformed, "Cannot get keyed decoding container -- found null value instead.")]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":true,\"method\":\"ping\"}", JsonRpcDecodingErrorKind.Malformed, "JsonRpcId must be a string, integer, or null")]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"error\":{\"code\":1.5,\"message\":\"x\"}}", JsonRpcDecodingErrorKind.Malformed, "Parsed JSON number <1.5> does not fit in Int.")]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"error\":{\"code\":1}}", JsonRpcDecodingErrorKind.Malformed, "No value associated with key CodingKeys(stringValue: \"message\", intValue: nil) (\"message\").")]
        public void BrokenMessagesGetTheirOwnKind(string json, JsonRpcDecodingErrorKind kind, string message)
        {
            // Both the kind and the exact message must match, not just the exception type.
            var error = Assert.Throws<JsonRpcDecodingError>(() => JsonRpcCodec.Decode(Encoding.UTF8.GetBytes(json)));
            Assert.Equal(kind, error.Kind);
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void TextThatIsNoJsonIsMalformedAndKeepsTheParserError()
        {
            // The object is cut off after its first member, so the failure comes from the JSON
            // parser itself, and that exception is kept as InnerException.
            var error = Assert.Throws<JsonRpcDecodingError>(() => JsonRpcCodec.Decode(Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",")));
            Assert.Equal(JsonRpcDecodingErrorKind.Malformed, error.Kind);
            Assert.IsType<JsonValueDecodingError>(error.InnerException);
        }

        /// <summary>An "id": null makes a request (answered), only a missing id a notification.</summary>
        [Fact]
        public void OnlyAMissingIdMakesANotification()
        {
            var withNullId = JsonRpcCodec.Decode(Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":null,\"method\":\"ping\"}"));
            var withoutId = JsonRpcCodec.Decode(Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"method\":\"ping\"}"));
            // JsonRpcId.Null and a C# null are different values here: the first is an explicit id
            // that the request is answered under.
            Assert.Equal(JsonRpcId.Null, Assert.IsType<JsonRpcRequest>(withNullId).Id);
            Assert.Null(Assert.IsType<JsonRpcNotification>(withoutId).CorrelationId);
        }
    }
}
