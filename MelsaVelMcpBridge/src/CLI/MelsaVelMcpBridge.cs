/*
 * Runs the bridge process. It acquires the host's handshake, derives the endpoint and token,
 * builds an HTTP upstream transport and a stdio host transport, and relays messages between them
 * until both directions end. Each setup failure is logged to stderr and also written to stdout as
 * a JSON-RPC error line, and the process then exits with code 1. A normal end of relaying returns
 * 0. The upstream transport also gets a callback that rereads the handshake without launching the
 * host, to refresh its endpoint and token.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP.CLI
{
    /// <summary>
    /// Entry point for the MelsaVel MCP bridge executable.
    /// </summary>
    public static class MelsaVelMcpBridge
    {
        /// <summary>
        /// This value is passed unchanged as the timeout of every upstream configuration, including
        /// refreshed ones.
        /// </summary>
        private const double RequestTimeout = 330.0;

        public static int Main(string[] args)
        {
            // Disable Expect: 100-continue for HttpWebRequest
            ServicePointManager.Expect100Continue = false;

            IMCPBridgeLogger logger = new MCPStderrBridgeLogger();
            try
            {
                var task = MainAsync(logger);
                // Main blocks on the async flow. Any exception that escapes it, including one
                // raised while relaying, is logged and mapped to exit code 1.
                return task.GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                logger.Log(MCPBridgeLogLevel.Error, "Bridge failed: " + e.Message);
                return 1;
            }
        }

        private static async Task<int> MainAsync(IMCPBridgeLogger logger)
        {
            var acquirer = new MCPHandshakeAcquirer(logger);

            MCPBridgeHandshake handshake;
            try
            {
                // This call may launch the host and wait for it, because launchIfNeeded defaults
                // to true.
                handshake = await acquirer.AcquireAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Log(MCPBridgeLogLevel.Error, "Server info acquisition failed: " + e.Message);
                EmitFatalJsonRpcError("MelsaVel is not running. Launch the app and start the MCP server.");
                return 1;
            }

            var endpoint = handshake.Endpoint();
            if (endpoint == null)
            {
                logger.Log(MCPBridgeLogLevel.Error, "Server info produced invalid endpoint");
                EmitFatalJsonRpcError("Invalid MCP server endpoint");
                return 1;
            }

            string token = handshake.AccessToken();
            var missingKey = MCPBridgeHandshake.AccessTokenEnvironmentKey;
            // A null token means both the environment variable and the handshake token were
            // missing or blank.
            if (token == null)
            {
                logger.Log(
                    MCPBridgeLogLevel.Error,
                    missingKey + " is required when automatic melsavel-mcp token generation is disabled");
                EmitFatalJsonRpcError("Set " + missingKey + " to a MelsaVel MCP HTTP access token.");
                return 1;
            }

            var upstreamConfig = new MCPStreamableHttpClientConfiguration(
                endpoint,
                token,
                handshake.TlsCertFingerprint,
                RequestTimeout);

            var upstream = new MCPStreamableHttpClientTransport(
                upstreamConfig,
                null,
                logger,
                async () =>
                {
                    MCPBridgeHandshake refreshed;
                    try
                    {
                        // Passing false keeps a refresh from relaunching the host. When no live
                        // server is recorded this throws, and the callback returns null.
                        refreshed = await acquirer.AcquireAsync(false).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        logger.Log(MCPBridgeLogLevel.Warning, "MCP credential refresh failed: " + e.Message);
                        return null;
                    }

                    var refreshedEndpoint = refreshed.Endpoint();
                    var refreshedToken = refreshed.AccessToken();
                    // The same endpoint and token checks as at startup apply, and a null result
                    // means no usable refreshed configuration was found.
                    if (refreshedEndpoint == null || refreshedToken == null)
                    {
                        return null;
                    }
                    return new MCPStreamableHttpClientConfiguration(
                        refreshedEndpoint,
                        refreshedToken,
                        refreshed.TlsCertFingerprint,
                        RequestTimeout);
                });

            var host = new MCPStdioMessageTransport(null, null, logger);

            var proxy = new BridgeProxy(host, upstream, logger);
            // This completes only after both relay directions stop, and the process then exits
            // with 0.
            await proxy.RunAsync().ConfigureAwait(false);
            return 0;
        }

        private static void EmitFatalJsonRpcError(string message)
        {
            byte[] line;
            try
            {
                // The error response has a null id and code -32000, because it answers no
                // particular request.
                line = JsonRpcCodec.EncodeLine(new JsonRpcErrorResponse(
                    null,
                    new JsonRpcError(-32000, message, null)));
            }
            catch
            {
                // Encoding and writing failures are swallowed, so reporting a fatal error never
                // throws from the exit path.
                return;
            }

            try
            {
                var stream = Console.OpenStandardOutput();
                stream.Write(line, 0, line.Length);
                stream.Flush();
            }
            catch
            {
            }
        }
    }
}
