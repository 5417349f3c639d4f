/*
 * Forwards JSON-RPC messages in both directions between a host transport and an upstream
 * transport, with one pump per direction. Each pump reads its source's inbound stream until the
 * stream reports no more messages or fails, and sends each message to the other side. When its
 * source ends, the pump closes its destination. RunAsync joins the two pumps, so its task ends
 * only after both directions have stopped.
 */
using System;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP.CLI
{
    /// <summary>
    /// Relays JSON-RPC messages between two transports until either side completes.
    /// </summary>
    public sealed class BridgeProxy
    {
        private readonly IMCPMessageTransport host;
        private readonly IMCPMessageTransport upstream;
        private readonly IMCPBridgeLogger logger;

        public BridgeProxy(IMCPMessageTransport host, IMCPMessageTransport upstream, IMCPBridgeLogger logger)
        {
            this.host = host;
            this.upstream = upstream;
            this.logger = logger;
        }

        /// <summary>
        /// Starts both pump directions and returns the task that fully completes when both stop.
        /// </summary>
        public Task RunAsync()
        {
            // Task.Run starts each pump on the thread pool, so both directions run at the same
            // time and neither waits for the other to reach its first await.
            Task hostPump = Task.Run(() => ForwardAsync(host, upstream, "host->upstream", logger));
            Task upstreamPump = Task.Run(() => ForwardAsync(upstream, host, "upstream->host", logger));
            return Task.WhenAll(hostPump, upstreamPump);
        }

        private static async Task ForwardAsync(
            IMCPMessageTransport source,
            IMCPMessageTransport destination,
            string direction,
            IMCPBridgeLogger logger)
        {
            try
            {
                // A false hasMessage marks the normal end of the source stream. An exception from
                // ReadAsync is caught by the outer handler instead, and both cases lead to closing
                // the destination.
                while (true)
                {
                    (bool hasMessage, JsonRpcMessage message) = await source.Inbound.ReadAsync().ConfigureAwait(false);
                    if (!hasMessage)
                    {
                        break;
                    }

                    try
                    {
                        // A failed send drops only this message: the error is logged as a warning
                        // and the loop keeps reading.
                        await destination.SendAsync(message).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        logger.Log(MCPBridgeLogLevel.Warning, "[" + direction + "] send failed: " + e.Message);
                    }
                }

                logger.Log(MCPBridgeLogLevel.Info, "[" + direction + "] inbound stream closed");
            }
            catch (Exception e)
            {
                logger.Log(MCPBridgeLogLevel.Error, "[" + direction + "] inbound failed: " + e.Message);
            }

            try
            {
                // This runs after a clean end and after a read failure alike. Close errors are
                // logged rather than thrown, so the pump task still completes.
                await destination.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Log(MCPBridgeLogLevel.Warning, "[" + direction + "] close failed: " + e.Message);
            }
        }
    }
}
