/*
 * Runs the bridge relay end to end, in-process, against LocalMcpEndpoint. Pipes stand in for stdin
 * and stdout, and the handshake is decoded from JSON that points at the endpoint's port.
 * BridgeProxy then runs until stdin completes. The test checks the two stdout answers in order and
 * the exact list of requests the endpoint recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Source.MCP;
using MelsaVel.Source.MCP.CLI;
using MelsaVel.Source.MCP.Wire;
using Xunit;

namespace MelsaVel.Bridge.Tests
{
    public class RelayTests
    {
        /// <summary>
        /// Joined as the bridge's Main joins them: handshake -> endpoint and token ->
        /// MCPStreamableHttpClientTransport, MCPStdioMessageTransport over stdin/stdout, BridgeProxy.
        /// Each stdin line becomes one POST; the answers (JSON, then SSE) come back as stdout lines;
        /// the session id from initialize rides on every later request; closing stdin ends the
        /// relay with a DELETE of the session.
        /// </summary>
        [Fact]
        public async Task StdinLinesArePostedAndTheAnswersComeBackOnStdout()
        {
            using var endpoint = new LocalMcpEndpoint();
            // Decode alone is used, without the acquirer's pid check, so the pid value is never
            // looked at.
            var handshake = MCPBridgeHandshake.Decode(Encoding.UTF8.GetBytes(
                "{\"port\":" + endpoint.Port + ",\"token\":\"secret\",\"pid\":1,\"protocolVersion\":\"2025-11-25\"}"));
            var logger = new ListLogger();
            var upstream = new MCPStreamableHttpClientTransport(
                new MCPStreamableHttpClientConfiguration(handshake.Endpoint(), handshake.AccessToken(new Dictionary<string, string>()), null, 10),
                null, logger);

            var stdin = new Pipe();
            var stdout = new Pipe();
            var host = new MCPStdioMessageTransport(stdin.Reader.AsStream(), stdout.Writer.AsStream(), logger);
            Task relay = new BridgeProxy(host, upstream, logger).RunAsync();

            // Only the two lines with ids produce stdout answers, so exactly two lines are read.
            // The non-JSON line is dropped without an answer, and the CRLF ending on the
            // notification shows that both line endings are split.
            byte[] input = Encoding.UTF8.GetBytes(
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}\n"
                + "this line is no JSON-RPC and is skipped\n"
                + "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\r\n"
                + "{\"jsonrpc\":\"2.0\",\"id\":\"two\",\"method\":\"tools/list\"}\n");
            await stdin.Writer.WriteAsync(input);

            var lines = new StreamReader(stdout.Reader.AsStream());
            // Support.Within bounds each read, so a missing answer fails the test instead of
            // hanging it.
            var first = JsonRpcCodec.Decode(Encoding.UTF8.GetBytes(await Support.Within(lines.ReadLineAsync())));
            var second = JsonRpcCodec.Decode(Encoding.UTF8.GetBytes(await Support.Within(lines.ReadLineAsync())));
            // The first answer arrived as plain JSON and the second as an SSE frame, yet both
            // decode to equal responses that keep their ids: the number 1 and the string "two".
            Assert.Equal(new JsonRpcSuccessResponse(JsonRpcId.Number(1), JsonValue.Object(("echo", "initialize"))), first);
            Assert.Equal(new JsonRpcSuccessResponse(JsonRpcId.String("two"), JsonValue.Object(("echo", "tools/list"))), second);

            // Completing the writer is end of input for the relay, which then deletes the session
            // and returns.
            await stdin.Writer.CompleteAsync();
            // ContinueWith lets Within wait for the relay whether it succeeded or faulted; the
            // next line checks success and shows the log on failure.
            await Support.Within(relay.ContinueWith(_ => true));
            Assert.True(relay.IsCompletedSuccessfully, logger.ToString());

            var requests = endpoint.Requests.ToArray();
            // Four requests, not five: the skipped line never reaches upstream.
            Assert.True(requests.Length == 4, logger.ToString());
            // The DELETE has no body, so its method name is empty and leaves two spaces.
            // Initialize carries no session header yet, shown as "-".
            Assert.Equal(
                new[] { "POST initialize -", "POST notifications/initialized session-1", "POST tools/list session-1", "DELETE  session-1" },
                requests.Select(r => r.Head.Method.RawValue + " " + r.Message?.MethodName + " " + (r.Head.Headers.Value("Mcp-Session-Id") ?? "-")));
            Assert.All(requests, r => Assert.Equal("Bearer secret", r.Head.Headers.Value("Authorization")));
            // Only the three POSTs are checked for the /mcp path; the DELETE's path is not
            // asserted.
            Assert.All(requests.Take(3), r => Assert.Equal("/mcp", r.Head.Path));
        }
    }
}
